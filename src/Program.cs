/*
 * Entry point: initializes the WinForms configuration, applies the saved logging flag before the
 * first log line, logs the start and the current Windows user, and runs the main form.
 */
namespace FileOwnersApp;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Logger.Enabled = RdpProfiles.Load().LogEnabled;
        Logger.Info($"FENVIVEX Filowa started (version {Application.ProductVersion}) user='{System.Security.Principal.WindowsIdentity.GetCurrent().Name}'");
        Application.Run(new Form1());
    }
}
