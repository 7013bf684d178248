namespace FileOwnersApp;

/// <summary>
/// Start-up configuration that the Windows Forms source generator writes only for .NET 6+;
/// on net48 it is kept here.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
