/*
 * Drives the main window end to end, each test inside its own Sandbox. A test seeds files and
 * saved settings, then opens Form1 through Ui, or through Program.Main via StartProgram. It acts
 * on private controls and handlers found by reflection. It then checks the grid, the saved
 * settings, the log file, and exported or clipboard text. Modal dialogs are answered in order by a
 * Dialogs instance whose recorded texts are asserted. Each action that relists the folder is
 * followed by Ui.WaitIdle, since the tests take an enabled _btnSelect as the sign that listing has
 * finished.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace FileOwnersApp.Tests;

public class FormTests
{
    /// <summary>Runs Program.Main until the main window has listed its folder, then closes it.</summary>
    private static (List<string> Names, bool LogEnabled) StartProgram()
    {
        // These defaults come back unchanged if the main window closes before a tick finds it
        // ready.
        var result = (Names: new List<string>(), LogEnabled: true);
        // A Windows Forms timer ticks only while messages are pumped, so its handler runs inside
        // Main's message loop, while the Invoke below is still blocked.
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
            // This is the same readiness signal as Ui.WaitIdle: the window is shown and _btnSelect
            // is enabled again after listing.
            if (form == null || !form.Visible || !Ui.Field<Button>(form, "_btnSelect").Enabled) return;
            // Stopping first keeps a later tick from acting on the closing window.
            timer.Stop();
            // Column 1 holds file names, and reading Logger.Enabled here shows what start-up
            // restored from the saved settings.
            result = (Ui.Column(form, 1), Logger.Enabled);
            // Closing the main window lets Main return, which unblocks Invoke.
            form.Close();
        };
        timer.Start();
        // Program and Main are non-public and are found by name; passing null arguments requires
        // Main to take no parameters.
        typeof(Form1).Assembly.GetType("FileOwnersApp.Program")!
            .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
        return result;
    }

    [Fact]
    public void Start_lists_the_last_folder_with_logging_as_saved()
    {
        using var box = new Sandbox("a.txt", "b.vhdx");
        // Sandbox.Settings swaps the FOLDER token for the sandbox's files folder.
        box.Settings("{ \"LastFolder\": \"FOLDER\", \"LogEnabled\": false }");

        var (names, logEnabled) = StartProgram();

        // Listing order is not part of the contract, so the names are sorted before comparing.
        Assert.Equal(new[] { "a.txt", "b.vhdx" }, names.OrderBy(n => n));
        Assert.False(logEnabled);
        // The Sandbox turned logging on, so a missing log file shows that the saved false was
        // applied before anything was written.
        Assert.False(File.Exists(box.Log));
    }

    [Fact]
    public void Log_switch_stops_logging_and_survives_a_restart()
    {
        using var box = new Sandbox("a.txt");
        var form = Ui.Show();
        Ui.Field<CheckBox>(form, "_cbLog").Checked = false;
        // FileInfo.Length throws if the file is missing, so this also requires that the window
        // wrote to the log while logging was on.
        long length = new FileInfo(box.Log).Length;
        form.Close();

        StartProgram();

        // An unchanged length means the restarted program, with the switch saved off, logged
        // nothing.
        Assert.Equal(length, new FileInfo(box.Log).Length);
        Assert.False(RdpProfiles.Load().LogEnabled);
    }

    /// <summary>
    /// These libc calls tie this test to Linux.
    /// </summary>
    [DllImport("libc")] private static extern int chmod(string path, int mode);
    [DllImport("libc")] private static extern int setfsuid(int uid);

    [Fact]
    public void Folder_is_listed_with_subfolders_only_when_asked_and_saved()
    {
        using var box = new Sandbox("top.vhdx", "sub/inner.vhdx", "locked/hidden.vhdx");
        var form = Ui.Show();

        // The click opens a modal folder dialog, so the answering Dialogs must exist before the
        // click and is disposed right after it.
        using (new Dialogs(Dialogs.Choose(box.Folder)))
            Ui.Field<Button>(form, "_btnSelect").PerformClick();
        Ui.WaitIdle(form);
        // Without the subfolder switch only top-level files are listed.
        Assert.Equal(new[] { "top.vhdx" }, Ui.Column(form, 1));
        // Column 2 is the open flag ("Нет", No), and column 6 holds the owner text shown when the
        // file system gives no ACL.
        Assert.Equal("Нет", Ui.Row(form, "top.vhdx").Cells[2].Value);
        Assert.Equal("ACL не поддерживается (FAT/exFAT/сеть?)", Ui.Row(form, "top.vhdx").Cells[6].Value);
        // Choosing a folder saves it as LastFolder.
        Assert.Equal(box.Folder, RdpProfiles.Load().LastFolder);

        // a subfolder that denies access is passed over; root reads everything, so this thread acts as nobody
        chmod(box.PathOf("locked"), 0);
        Ui.Field<CheckBox>(form, "_cbSubfolders").Checked = true;
        // setfsuid returns the previous file-system uid, which the finally restores so later file
        // access by the test is unaffected.
        int uid = setfsuid(65534);
        try { Ui.Field<Button>(form, "_btnRefresh").PerformClick(); }
        finally { setfsuid(uid); }
        Ui.WaitIdle(form);
        // The unreadable folder's file is absent, yet the refresh still lists the readable
        // subfolder and the top level.
        Assert.Equal(new[] { "inner.vhdx", "top.vhdx" }, Ui.Column(form, 1).OrderBy(n => n));
    }

    [Fact]
    public void One_file_is_listed_and_its_folder_saved()
    {
        // The name carries a SID, an underscore and a login.
        using var box = new Sandbox("S-1-5-21-1-2-3-1001_ivanov.vhdx", "other.vhdx");
        var form = Ui.Show();

        using (new Dialogs(Dialogs.Choose(box.PathOf("S-1-5-21-1-2-3-1001_ivanov.vhdx"))))
            Ui.Field<Button>(form, "_btnFile").PerformClick();
        Ui.WaitIdle(form);

        // Only the chosen file is listed, not its sibling, and column 4 shows the login taken from
        // the part after the underscore.
        Assert.Equal(new[] { "S-1-5-21-1-2-3-1001_ivanov.vhdx" }, Ui.Column(form, 1));
        Assert.Equal(new[] { "ivanov" }, Ui.Column(form, 4));
        // The file's containing folder is saved, not the file path.
        Assert.Equal(box.Folder, RdpProfiles.Load().LastFolder);
    }

    [Fact]
    public void Accounts_are_resolved_through_the_directory()
    {
        // The Sandbox passwd has exactly one account, with a login and a display name.
        using var box = new Sandbox("S-1-5-21-1-2-3-1001_ivanov.vhdx", "petrov.vhdx", "Ivan Ivanov.vhdx", "UVHD-S-1-5-18.vhdx", "notes.txt");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        var form = Ui.Show();

        // Column 4 is the resolved account and column 5 the deleted flag.
        string Resolved(string name) => $"{Ui.Row(form, name).Cells[4].Value}/{Ui.Row(form, name).Cells[5].Value}";
        Assert.Equal("ivanov/Нет", Resolved("S-1-5-21-1-2-3-1001_ivanov.vhdx"));
        // A login with no passwd entry is still shown, but flagged deleted ("Да", Yes).
        Assert.Equal("petrov/Да", Resolved("petrov.vhdx"));
        // A display-name file name resolves to the matching login.
        Assert.Equal("ivanov/Нет", Resolved("Ivan Ivanov.vhdx"));
        // The well-known LocalSystem SID maps to SYSTEM.
        Assert.Equal("SYSTEM/Нет", Resolved("UVHD-S-1-5-18.vhdx"));
        // Files that are not .vhdx get no account, so both cells are null and the result is just
        // the slash.
        Assert.Equal("/", Resolved("notes.txt"));
    }

    [Fact]
    public void Export_writes_quoted_csv_and_text_with_the_folder_line()
    {
        // These names cover a field containing the separator, one containing a quote, and a plain
        // one.
        using var box = new Sandbox("semi;colon.txt", "quo\"te.txt", "plain.txt");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        var form = Ui.Show();
        string csv = Path.Combine(box.Root, "out.csv"), txt = Path.Combine(box.Root, "out.txt");

        // Filter index 1 picks the CSV type; OK then answers the summary message box.
        using (var dialogs = new Dialogs(Dialogs.Choose(csv, 1), Dialogs.Press(DialogResult.OK)))
        {
            Ui.Field<Button>(form, "_btnExport").PerformClick();
            Assert.Contains("Всего записей: 3", string.Join("|", dialogs.Messages));
        }

        var lines = File.ReadAllLines(csv);
        Assert.Equal("Имя;Открыт;Дата использования;Учётная запись;Удалена;Владелец (ACL)", lines[0]);
        // A field holding the semicolon separator is quoted.
        Assert.Contains(lines, l => l.StartsWith("\"semi;colon.txt\";Нет;"));
        // An embedded quote is doubled and the field quoted.
        Assert.Contains(lines, l => l.StartsWith("\"quo\"\"te.txt\";Нет;"));
        Assert.Contains(lines, l => l.StartsWith("plain.txt;Нет;"));

        using (new Dialogs(Dialogs.Choose(txt, 2), Dialogs.Press(DialogResult.OK)))
            Ui.Field<Button>(form, "_btnExport").PerformClick();
        lines = File.ReadAllLines(txt);
        // Text export begins with the folder line, and its header is at index 2, one line further
        // down.
        Assert.Equal("Папка: " + box.Folder, lines[0]);
        Assert.Equal("Имя\tОткрыт\tДата использования\tУчётная запись\tУдалена\tВладелец (ACL)", lines[2]);
        // The tab-separated text leaves fields unquoted.
        Assert.Contains(lines, l => l.StartsWith("semi;colon.txt\tНет\t"));
    }

    [Fact]
    public void Search_moves_to_the_next_match_wraps_and_reports_none()
    {
        using var box = new Sandbox("alpha.vhdx", "beta.vhdx", "alpha2.vhdx");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        var form = Ui.Show();
        var grid = Ui.Grid(form);
        var search = Ui.Field<TextBox>(form, "_txtSearch");
        grid.CurrentCell = grid.Rows[0].Cells[1];
        // Row order is not fixed, so the alpha rows are found by their contents.
        var alphaRows = grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[1].Value.ToString()!.StartsWith("alpha")).Select(r => r.Index).ToList();

        search.Text = "";
        // An empty search leaves the current cell where it was.
        Ui.Call(form, "FindNext");
        Assert.Equal((0, 1), (grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex));

        // Upper case still finds lower-case names, so matching ignores case.
        search.Text = "ALPHA";
        var visited = new List<(int, int)>();
        for (int i = 0; i < 5; i++)
        {
            Ui.Call(form, "FindNext");
            visited.Add((grid.CurrentCell.RowIndex, grid.CurrentCell.ColumnIndex));
        }

        // name and account column of each alpha row, then round again from the top
        var expected = alphaRows.SelectMany(r => new[] { (r, 1), (r, 4) }).ToList();
        // The search begins after the current cell (0,1). If row 0 is an alpha row, its own name
        // cell is skipped and (0,4) comes first.
        int start = expected.FindIndex(p => p.Item1 > 0 || p.Item2 > 1);
        // With two alpha rows there are four positions, so five steps wrap. For example, start 1
        // visits indices 1, 2, 3, 0, 1.
        Assert.Equal(Enumerable.Range(start, 5).Select(i => expected[i % expected.Count]), visited);

        search.Text = "nothing-like-it";
        using var dialogs = new Dialogs(Dialogs.Press(DialogResult.OK));
        Ui.Call(form, "FindNext");
        // A search with no match shows a single "nothing found" message.
        Assert.Equal(new[] { "Ничего не найдено" }, dialogs.Messages);
    }

    [Fact]
    public void Copy_takes_the_checked_rows_or_everything_with_headers()
    {
        using var box = new Sandbox("one.txt", "two.txt");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        var form = Ui.Show();
        Ui.Tick(form, "two.txt");

        // CopyRow copies only the ticked rows, tab-separated.
        Ui.Call(form, "CopyRow");
        Assert.StartsWith("two.txt\tНет\t", Clipboard.GetText());
        Assert.DoesNotContain("one.txt", Clipboard.GetText());

        Ui.Call(form, "CopyAll");
        var lines = Clipboard.GetText().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal("Имя\tОткрыт\tДата использования\tУчётная запись\tУдалена\tВладелец (ACL)", lines[0]);
        // CopyAll ignores ticks: a header plus both rows gives 3 lines.
        Assert.Equal(3, lines.Length);
    }

    [Fact]
    public void Header_box_follows_the_row_boxes_and_ticks_every_row()
    {
        using var box = new Sandbox("one.txt", "two.txt");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        var form = Ui.Show();
        var all = Ui.Field<CheckBox>(form, "_chkAll");
        var grid = Ui.Grid(form);

        Assert.Equal(CheckState.Unchecked, all.CheckState);
        Ui.Tick(form, "one.txt");
        // One of two rows ticked makes the header box indeterminate.
        Assert.Equal(CheckState.Indeterminate, all.CheckState);
        Ui.Tick(form, "two.txt");
        Assert.Equal(CheckState.Checked, all.CheckState);
        // Values set directly on cells also update the header box.
        Ui.Row(form, "one.txt").Cells[0].Value = false;
        Ui.Row(form, "two.txt").Cells[0].Value = false;
        Assert.Equal(CheckState.Unchecked, all.CheckState);

        // Checking the header box ticks every row.
        all.Checked = true;
        Assert.All(grid.Rows.Cast<DataGridViewRow>(), r => Assert.Equal(true, r.Cells[0].Value));
    }

    [Fact]
    public void Move_takes_closed_rows_and_refuses_open_ones()
    {
        using var box = new Sandbox("closed.vhdx", "open.vhdx");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        string target = Path.Combine(box.Root, "target");
        Directory.CreateDirectory(target);
        // Holding the file open makes the form report it open ("Да").
        using var held = new FileStream(box.PathOf("open.vhdx"), FileMode.Open, FileAccess.Read, FileShare.Read);
        var form = Ui.Show();
        Assert.Equal("Да", Ui.Row(form, "open.vhdx").Cells[2].Value);

        Ui.Tick(form, "open.vhdx");
        using (var dialogs = new Dialogs(Dialogs.Press(DialogResult.OK)))
        {
            // With an open row ticked, the move is refused before any folder dialog, so exactly
            // one message appears.
            Ui.Call(form, "MoveSelectedFiles");
            Assert.Contains("Открытые файлы перемещать нельзя", dialogs.Messages.Single());
        }

        Ui.Row(form, "open.vhdx").Cells[0].Value = false;
        Ui.Tick(form, "closed.vhdx");
        using (var dialogs = new Dialogs(Dialogs.Choose(target), Dialogs.Press(DialogResult.OK)))
        {
            Ui.Call(form, "MoveSelectedFiles");
            // Messages[0] is the folder dialog's title, so the result message is second.
            Assert.Equal("Перемещено файлов: 1.", dialogs.Messages[1]);
        }

        // After a move the grid is relisted, so WaitIdle is needed before checking it.
        Ui.WaitIdle(form);
        Assert.True(File.Exists(Path.Combine(target, "closed.vhdx")));
        Assert.Equal(new[] { "open.vhdx" }, Ui.Column(form, 1));
    }
}
