using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileOwnersApp.Tests;

/// <summary>
/// A test's own world: settings folder (XDG_CONFIG_HOME, which Mono's ApplicationData follows),
/// log file, folder of files, and the tables that the stand-ins in stubs/ read.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    /// <summary>
    /// The Guid makes each test's root unique.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "filowa-test-" + Guid.NewGuid().ToString("N"));
    public string Folder => Path.Combine(Root, "files");
    public string Log => Path.Combine(Root, "log.txt");
    public string OpenFilesTable => Path.Combine(Root, "open_files.tsv");
    public string SessionsTable => Path.Combine(Root, "rds_sessions.tsv");
    public string SettingsFile => Path.Combine(Root, "config", "FENVIVEX Filowa", "rdp_profiles.json");

    public Sandbox(params string[] files)
    {
        Directory.CreateDirectory(Folder);
        foreach (string f in files)
        {
            // Names like "sub/inner.vhdx" need their subfolder first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, f))!);
            // Each file's content is its own name, so no file is empty.
            File.WriteAllText(Path.Combine(Folder, f), f);
        }

        // Environment variables are process-wide, which is why the assembly disables parallel
        // tests.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("NETAPI32_OPEN_FILES", OpenFilesTable);
        Environment.SetEnvironmentVariable("WTSAPI32_SESSIONS", SessionsTable);
        Environment.SetEnvironmentVariable("ACCOUNTMANAGEMENT_PASSWD", Path.Combine(Root, "passwd"));
        File.WriteAllText(Path.Combine(Root, "passwd"), "ivanov:x:1001:1001:Ivan Ivanov,,,:/home/ivanov:/bin/bash\n");
        // Logging is switched back on, since an earlier test may have turned it off.
        Logger.SetFile(Log);
        Logger.Enabled = true;
    }

    public string PathOf(string file) => Path.Combine(Folder, file);

    public void Settings(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // Backslashes are doubled so the folder stays valid inside a JSON string.
        File.WriteAllText(SettingsFile, json.Replace("FOLDER", Folder.Replace("\\", "\\\\")));
    }

    public void Dispose()
    {
        // Forms left open would be picked up by the next test's OpenForms searches. ToList is
        // needed because disposing changes the collection.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>Drives Form1 as its user would, through its own controls and handlers.</summary>
internal static class Ui
{
    public static Form1 Show()
    {
        var form = new Form1();
        form.Show();
        // Form1 lists the saved folder on show, so this waits for that listing.
        WaitIdle(form);
        return form;
    }

    /// <summary>Pumps messages until the AD worker has handed its results back.</summary>
    public static void WaitIdle(Form1 form) => Pump(() => Field<Button>(form, "_btnSelect").Enabled);

    public static void Pump(Func<bool> until)
    {
        var deadline = DateTime.Now.AddSeconds(20);
        while (!until() && DateTime.Now < deadline)
        {
            // DoEvents also runs the Dialogs timer, which answers modal dialogs.
            Application.DoEvents();
            Thread.Sleep(10);
        }

        // The final check turns a timeout into a test failure instead of a silent return.
        Assert.True(until(), "timed out waiting for the UI");
    }

    /// <summary>
    /// A missing field name surfaces as a NullReferenceException.
    /// </summary>
    public static T Field<T>(Form1 form, string name) =>
        (T)typeof(Form1).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    public static void Call(Form1 form, string method) =>
        typeof(Form1).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, null);

    public static DataGridView Grid(Form1 form) => Field<DataGridView>(form, "_grid");

    public static List<string> Column(Form1 form, int column) =>
        Grid(form).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[column].Value?.ToString() ?? "").ToList();

    /// <summary>
    /// Names must be unique in the grid, otherwise Single throws.
    /// </summary>
    public static DataGridViewRow Row(Form1 form, string name) =>
        Grid(form).Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == name);

    /// <summary>Ticks a row's box as a click on the first column does.</summary>
    public static void Tick(Form1 form, string name) => Row(form, name).Cells[0].Value = true;
}

/// <summary>
/// Answers the modal dialogs that a call opens, in order; records the text of each message box.
/// Mono's dialogs are managed forms, so a timer on the UI thread finds and answers them.
/// </summary>
internal sealed class Dialogs : IDisposable
{
    private readonly Queue<Action<Form>> _answers;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    public readonly List<string> Messages = new();

    public Dialogs(params Action<Form>[] answers)
    {
        _answers = new Queue<Action<Form>>(answers);
        _timer.Tick += (_, _) =>
        {
            // Any visible modal form other than Form1 counts as the dialog to answer.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not Form1 && f.Visible && f.Modal);
            if (dialog == null) return;
            // Mono's message box keeps its text in this field. Other dialogs fall back to their
            // caption.
            var text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            Messages.Add(text?.GetValue(dialog) as string ?? dialog.Text);
            (_answers.Count > 0 ? _answers.Dequeue() : Press(DialogResult.Cancel))(dialog);
        };
        _timer.Start();
    }

    /// <summary>
    /// Setting DialogResult closes a modal form.
    /// </summary>
    public static Action<Form> Press(DialogResult result) => f => f.DialogResult = result;

    /// <summary>Picks a path in a folder or file dialog (with the file type's index) and presses OK.</summary>
    public static Action<Form> Choose(string path, int filterIndex = 1) => f =>
    {
        // The dialog form keeps its FileDialog or FolderBrowserDialog component in this field.
        object owner = Private(f, "owner");
        if (owner is FileDialog)
        {
            // through the dialog's own controls, as its Save button reads them
            ((ComboBox)Private(owner, "fileTypeComboBox")).SelectedIndex = filterIndex - 1;
            ((ComboBox)Private(owner, "fileNameComboBox")).Text = path;
            ((Button)Private(owner, "openSaveButton")).PerformClick();
            // The Save button closes the dialog itself, so no DialogResult is set.
            return;
        }

        ((FolderBrowserDialog)owner).SelectedPath = path;
        f.DialogResult = DialogResult.OK;
    };

    private static object Private(object o, string field)
    {
        var type = o.GetType();
        while (type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic) == null) type = type.BaseType!;
        // The field may be declared on a base type, hence the walk up the hierarchy.
        return type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    }

    /// <summary>
    /// After disposal, dialogs are no longer answered or recorded.
    /// </summary>
    public void Dispose() => _timer.Dispose();
}
