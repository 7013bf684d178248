/*
 * Lists the files of a chosen folder (optionally with subfolders), or a single chosen file, in a
 * grid. Each row shows whether the file is locked, its last write time, an account derived from
 * the file name, whether that account still exists, and the ACL owner. Account names are resolved
 * against Active Directory on a thread-pool thread and written back through BeginInvoke; the
 * results are cached until the next load. Actions work on the rows from GetActionRows: they close
 * network-open files through OpenFiles, move unlocked files, and log off RDP sessions of the rows'
 * accounts through Rdp with the active profile's credentials, gated by _rdpConnected. Cells are
 * addressed by fixed index: 0 check box, 1 name, 2 open flag (Да or Нет), 3 date, 4 account, 5
 * deleted flag, 6 owner. The last folder, the logging flag and the RDP profiles persist through
 * RdpProfiles, and each change loads the stored data, edits it and saves it back.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace FileOwnersApp;

public class Form1 : Form
{
    /// <summary>
    /// Each row carries its FileInfo in Tag, set by LoadFiles; every action casts Tag back, so rows
    /// must only be added there.
    /// </summary>
    private readonly DataGridView _grid;
    private readonly Button _btnSelect;
    private readonly Button _btnFile;
    private readonly Button _btnExport;
    /// <summary>
    /// When checked, LoadFiles follows the grid fill with ResolveAccountsViaAd; when unchecked, the
    /// names derived from the file names stay as they are.
    /// </summary>
    private readonly CheckBox _cbAd;
    /// <summary>
    /// Read at each load to choose AllDirectories or TopDirectoryOnly; changing it does not reload
    /// the list by itself.
    /// </summary>
    private readonly CheckBox _cbSubfolders;
    private readonly CheckBox _cbLog;
    /// <summary>
    /// Holds the folder that ReloadCurrentList rescans; after a single file is picked, it holds
    /// that file's directory.
    /// </summary>
    private readonly TextBox _txtFolder;
    private readonly TextBox _txtSearch;
    private readonly Button _btnSearch;
    private readonly Button _btnAbout;
    private readonly Button _btnDonate;
    private readonly Button _btnClose;
    private readonly Button _btnMove;
    private readonly Button _btnRdpSettings;
    private readonly Button _btnRdpKick;
    private readonly Button _btnRefresh;
    /// <summary>
    /// Pairs each control with its designed left edge and a small vertical nudge that lines up text
    /// boxes and check boxes with the buttons of the same row; Flow uses the left edges,
    /// LayoutControls the nudges.
    /// </summary>
    private readonly (Control c, int left, int offsetY)[] _topRow;
    private readonly (Control c, int left, int offsetY)[] _btnRow;
    private readonly ToolStripMenuItem _ctxClose;
    private readonly ToolStripMenuItem _ctxMove;
    private readonly ToolStripMenuItem _ctxRdpKick;
    private readonly ContextMenuStrip _ctxMenu;
    /// <summary>
    /// Index of the last right-clicked data row, used by GetActionRows when nothing is checked or
    /// selected; -1 means none, and after a reload it may point past the end, which GetActionRows
    /// checks.
    /// </summary>
    private int _rightClickedRow = -1;
    private readonly CheckBox _chkAll;
    /// <summary>
    /// Raised while UpdateCheckAllState writes _chkAll, so the CheckedChanged handler does not push
    /// that state back onto every row.
    /// </summary>
    private bool _syncingCheckAll;
    /// <summary>
    /// Credentials of the active RDP profile; the password is held decrypted here and is encrypted
    /// again only when a profile is saved.
    /// </summary>
    private string _rdpServer = "";
    private string _rdpLogin = "";
    private string _rdpPassword = "";
    /// <summary>
    /// Name of the profile loaded at startup or last confirmed in the settings dialog; it
    /// pre-selects that profile when the dialog opens.
    /// </summary>
    private string _rdpProfileName = "";
    /// <summary>
    /// True only after a connection test reported a server with a named session; it enables the
    /// logoff button and is required by TerminateRdpSessions and by the session check in
    /// CloseSelectedFiles.
    /// </summary>
    private bool _rdpConnected;
    /// <summary>
    /// Enabled states written in the last log line of UpdateActionButtons, compared there with the
    /// new states.
    /// </summary>
    private bool _lastBtnClose;
    private bool _lastBtnMove;
    private bool _lastBtnRdpKick;
    /// <summary>
    /// Files of the current listing in load order; its count decides whether export is enabled and
    /// whether ResolveAccountsViaAd has work.
    /// </summary>
    private List<FileInfo> _files = new();
    /// <summary>
    /// Active Directory results keyed by the name taken from column 4. It is a concurrent
    /// dictionary because the worker of ResolveAccountsViaAd fills it while LoadFiles clears it on
    /// the UI thread. Failed lookups are cached too, so a name is retried only after the next load.
    /// </summary>
    private readonly ConcurrentDictionary<string, (string Name, bool? IsDeleted)> _adCache = new();

    public Form1()
    {
        Text = "FENVIVEX Filowa";
        ClientSize = new Size(1240, 580);
        MinimumSize = new Size(800, 400);
        // Lets the form's KeyDown handler see Ctrl+F before the focused child control does, so the
        // search shortcut also works from the grid.
        KeyPreview = true;
        // If the executable's associated icon cannot be extracted, the default icon stays.
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }

        // These positions are the layout for the initial 1240-pixel width; LayoutControls
        // recomputes them from _topRow and _btnRow on every resize.
        _txtFolder = new TextBox { Location = new Point(12, 12), Size = new Size(500, 23), ReadOnly = true };
        _btnSelect = new Button { Text = "Папка...", Location = new Point(518, 10), Size = new Size(75, 27) };
        _btnSelect.Click += (_, _) => SelectFolder();
        _btnFile = new Button { Text = "Файл...", Location = new Point(599, 10), Size = new Size(75, 27) };
        _btnFile.Click += (_, _) => SelectFile();
        // Disabled until LoadFiles has at least one file, and again while AD resolution runs.
        _btnExport = new Button { Text = "Выгрузить (CSV/TXT)", Location = new Point(680, 10), Size = new Size(208, 27), Enabled = false };
        _btnExport.Click += (_, _) => Export();
        _cbSubfolders = new CheckBox { Text = "Сканировать подпапки", Location = new Point(898, 16), Size = new Size(190, 23), Checked = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _cbAd = new CheckBox { Text = "Преобразовывать через Active Directory", Location = new Point(12, 43), Size = new Size(230, 23), Checked = true, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _cbLog = new CheckBox { Text = "Вести лог", Location = new Point(1095, 16), Size = new Size(130, 23), Checked = true, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnRdpSettings = new Button { Text = "Настройка RDP", Location = new Point(248, 42), Size = new Size(105, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _txtSearch = new TextBox { Location = new Point(356, 45), Size = new Size(150, 23), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnSearch = new Button { Text = "Найти", Location = new Point(514, 42), Size = new Size(60, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnAbout = new Button { Text = "About", Location = new Point(1012, 42), Size = new Size(88, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnDonate = new Button
        {
            Text = "Благодарность",
            Location = new Point(1106, 42),
            Size = new Size(110, 27),
            BackColor = Color.FromArgb(99, 32, 255),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Anchor = AnchorStyles.Top | AnchorStyles.Left
        };
        // The three action buttons start disabled; UpdateActionButtons enables them from the
        // action rows and _rdpConnected.
        _btnClose = new Button { Text = "Закрыть", Location = new Point(582, 42), Size = new Size(88, 27), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnMove = new Button { Text = "Переместить", Location = new Point(678, 42), Size = new Size(90, 27), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnRdpKick = new Button { Text = "Завершить RDP", Location = new Point(776, 42), Size = new Size(120, 27), Enabled = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
        _btnRefresh = new Button { Text = "Обновить", Location = new Point(904, 42), Size = new Size(88, 27), Anchor = AnchorStyles.Top | AnchorStyles.Left };
        // The grid is read-only and edited only by code; the check-box column is toggled by the
        // CellClick handler writing the cell value, not by in-place editing.
        _grid = new DataGridView
        {
            Location = new Point(12, 71),
            Size = new Size(876, 495),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            EditMode = DataGridViewEditMode.EditProgrammatically
        };

        // Column 0 holds the per-row check box. Checked rows take priority over the selection in
        // GetActionRows, and FindNext, CopyRow and CopyAll skip this column.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn
        {
            Name = "Chk",
            HeaderText = "",
            ReadOnly = false,
            FlatStyle = FlatStyle.Flat,
            MinimumWidth = 40,
            FillWeight = 1,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        // Columns 1 to 6 are addressed by index throughout the form and in Export, so changing
        // their order means updating every one of those indexes.
        _grid.Columns.Add("Name", "Имя");
        _grid.Columns.Add("Open", "Открыт");
        _grid.Columns.Add("LastUsed", "Дата использования");
        _grid.Columns.Add("Account", "Учётная запись");
        _grid.Columns.Add("Deleted", "Удалена");
        _grid.Columns.Add("Owner", "Владелец (ACL)");

        _ctxMenu = new ContextMenuStrip();
        _ctxMenu.Items.Add("Копировать строку(и)", null, (_, _) => CopyRow());
        _ctxMenu.Items.Add("Копировать ячейку", null, (_, _) => CopyCell());
        _ctxMenu.Items.Add("Копировать всё", null, (_, _) => CopyAll());
        _ctxClose = new ToolStripMenuItem("Закрыть файл(ы)", null, (_, _) => CloseSelectedFiles());
        _ctxMenu.Items.Add(_ctxClose);
        _ctxMove = new ToolStripMenuItem("Переместить файл(ы)", null, (_, _) => MoveSelectedFiles());
        _ctxMenu.Items.Add(_ctxMove);
        _ctxRdpKick = new ToolStripMenuItem("Выйти из RDP сессии", null, (_, _) => TerminateRdpSessions());
        _ctxMenu.Items.Add(_ctxRdpKick);
        // Recomputed each time the menu opens, from the same action rows the commands will use.
        // Closing needs a row marked open, moving needs a row marked not open, and logoff needs a
        // connection plus a row with a non-blank account.
        _ctxMenu.Opening += (_, _) =>
        {
            var rows = GetActionRows();
            _ctxClose.Enabled = rows.Any(r => r.Cells[2].Value?.ToString() == "Да");
            _ctxMove.Enabled = rows.Any(r => r.Cells[2].Value?.ToString() == "Нет");
            _ctxRdpKick.Enabled = _rdpConnected && rows.Any(r => !string.IsNullOrWhiteSpace(r.Cells[4].Value?.ToString()));
        };

        // A right-click makes the clicked row the only selection, so menu commands act on it when
        // no row is checked. The current cell moves to the name column, which is what CopyCell
        // then copies and where FindNext continues.
        _grid.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                _rightClickedRow = e.RowIndex;
                _grid.ClearSelection();
                _grid.Rows[e.RowIndex].Selected = true;
                _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[1];
            }
        };
        _grid.ContextMenuStrip = _ctxMenu;

        // Header check box placed as a child of the grid over the header of column 0;
        // PositionCheckAll keeps it there on scroll, column resize and layout.
        _chkAll = new CheckBox { FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(192, 192, 192), Size = new Size(14, 14), TabStop = false };
        _grid.Controls.Add(_chkAll);

        KeyDown += (_, e) =>
        {
            // Ctrl+F moves focus to the search box and selects its text, so typing replaces the
            // previous query.
            if (e.Control && e.KeyCode == Keys.F)
            {
                _txtSearch.Focus();
                _txtSearch.SelectAll();
                e.Handled = true;
            }
        };
        _txtSearch.KeyDown += (_, e) =>
        {
            // Enter runs the next search; SuppressKeyPress keeps the key from reaching the text
            // box.
            if (e.KeyCode == Keys.Enter)
            {
                FindNext();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }

            // Escape clears both the grid selection and the query.
            if (e.KeyCode == Keys.Escape)
            {
                _grid.ClearSelection();
                _txtSearch.Clear();
                e.Handled = true;
            }
        };
        _btnSearch.Click += (_, _) => FindNext();
        _btnAbout.Click += (_, _) => ShowAbout();
        _btnDonate.Click += (_, _) =>
        {
            Process.Start(new ProcessStartInfo("https://donate.example/page/donat") { UseShellExecute = true });
        };
        _btnClose.Click += (_, _) => CloseSelectedFiles();
        _btnMove.Click += (_, _) => MoveSelectedFiles();
        // ShowRdpSettings returns null on Cancel, leaving the credentials and connection state as
        // they were. On OK all four values are replaced, so OK without a successful test in the
        // dialog turns _rdpConnected off.
        _btnRdpSettings.Click += (_, _) =>
        {
            var result = ShowRdpSettings();
            if (result is { } r)
            {
                _rdpServer = r.Server;
                _rdpLogin = r.Login;
                _rdpPassword = r.Password;
                _rdpConnected = r.Connected;
                Logger.Info($"Rdp settings applied: server='{_rdpServer}', login='{_rdpLogin}', connected={_rdpConnected}");
                UpdateActionButtons();
            }
        };
        _btnRdpKick.Click += (_, _) => TerminateRdpSessions();
        _btnRefresh.Click += (_, _) => ReloadCurrentList();
        _grid.SelectionChanged += (_, _) => UpdateActionButtons();
        // Toggles the check box on any click in column 0; a null value counts as unchecked, so the
        // first click sets true. Writing Value raises CellValueChanged, which refreshes the
        // buttons and the header box.
        _grid.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex == 0)
            {
                var cell = _grid.Rows[e.RowIndex].Cells[0];
                cell.Value = cell.Value is bool b && b ? false : true;
            }
        };
        _grid.CellValueChanged += (_, _) =>
        {
            UpdateActionButtons();
            UpdateCheckAllState();
        };

        // Copies the header state to every row. Each row write raises CellValueChanged and thus
        // UpdateCheckAllState, whose own write to _chkAll returns early here through
        // _syncingCheckAll.
        _chkAll.CheckedChanged += (_, _) =>
        {
            if (_syncingCheckAll)
            {
                return;
            }

            foreach (DataGridViewRow row in _grid.Rows)
            {
                row.Cells[0].Value = _chkAll.Checked;
            }
        };
        // Any change that moves the header cell repositions the overlaid box.
        _grid.Scroll += (_, _) => PositionCheckAll();
        _grid.ColumnWidthChanged += (_, _) => PositionCheckAll();
        _grid.Layout += (_, _) => PositionCheckAll();

        // The order within each group is the order in which Flow places the controls, left to
        // right.
        _topRow =
        [
            (_txtFolder, 12, 2),
            (_btnSelect, 518, 0),
            (_btnFile, 599, 0),
            (_btnExport, 680, 0),
            (_cbSubfolders, 898, 6),
            (_cbLog, 1095, 6)
        ];

        _btnRow =
        [
            (_cbAd, 12, 1),
            (_btnRdpSettings, 248, 0),
            (_txtSearch, 356, 3),
            (_btnSearch, 514, 0),
            (_btnClose, 582, 0),
            (_btnMove, 678, 0),
            (_btnRdpKick, 776, 0),
            (_btnRefresh, 904, 0),
            (_btnAbout, 1012, 0),
            (_btnDonate, 1106, 0)
        ];

        // Resizing recomputes the two control rows; the grid is anchored on all sides, so only its
        // top needs moving.
        Resize += (_, _) => LayoutControls();

        Controls.AddRange(
        [
            _txtFolder,
            _btnSelect,
            _btnFile,
            _btnExport,
            _cbSubfolders,
            _cbAd,
            _cbLog,
            _btnRdpSettings,
            _txtSearch,
            _btnSearch,
            _btnClose,
            _btnMove,
            _btnRdpKick,
            _btnRefresh,
            _btnDonate,
            _btnAbout,
            _grid
        ]);

        // Toggling logging takes effect at once and is saved immediately through a load, modify
        // and save of the settings file.
        _cbLog.CheckedChanged += (_, _) =>
        {
            Logger.Enabled = _cbLog.Checked;
            var data = RdpProfiles.Load();
            data.LogEnabled = _cbLog.Checked;
            RdpProfiles.Save(data);
        };
        // Profile credentials are loaded in the constructor so they are in place before Shown
        // starts the connection check. Settings and the last folder are restored in Load, and the
        // check runs unawaited once the form is visible.
        ApplyWin98Style();
        LoadRdpLastProfile();
        // If the stored flag differs from the default, setting _cbLog.Checked in LoadAppSettings
        // raises CheckedChanged, which saves the same flag back.
        Load += (_, _) => LoadAppSettings();
        Shown += (_, _) => _ = ConnectRdpOnStartupAsync();
    }

    /// <summary>
    /// Places a group of controls on at most two rows. Controls keep their designed left edge while
    /// each still fits within avail on the first row. The first control that does not fit starts
    /// row 1 at leftMargin, and every later control follows it there, spaced by gap, whatever its
    /// width. Example with avail 800 and _btnRow: _btnMove ends at 678 + 90 = 768 and stays.
    /// _btnRdpKick would end at 896, so it goes to 12 on row 1, then _btnRefresh to 138, _btnAbout
    /// to 232 and _btnDonate to 326.
    /// </summary>
    private static List<(Control Item, int Left, int Row)> Flow(
        (Control c, int left, int offsetY)[] group, int avail, int leftMargin, int gap)
    {
        var result = new List<(Control, int, int)>();
        int rowIdx = 0;
        int x = leftMargin;
        foreach (var (ctrl, left, _) in group)
        {
            if (rowIdx == 0 && left + ctrl.Width <= avail)
            {
                result.Add((ctrl, left, 0));
            }
            else
            {
                if (rowIdx == 0)
                {
                    rowIdx = 1;
                    x = leftMargin;
                }

                result.Add((ctrl, x, rowIdx));
                x += ctrl.Width + gap;
            }
        }

        return result;
    }

    private void LayoutControls()
    {
        // The two rows use slightly different margins from the right edge.
        int availTop = ClientSize.Width - 15;
        int availBtn = ClientSize.Width - 24;
        var tPos = Flow(_topRow, availTop, 12, 6);
        var bPos = Flow(_btnRow, availBtn, 12, 6);

        int rowH = 33;
        int topY = 10;
        // The button row moves down one row height (33 pixels) for each wrapped top row.
        int btnY = 42 + tPos.Max(p => p.Row) * rowH;

        foreach (var (ctrl, left, idx) in tPos)
        {
            // Flow's result has no vertical nudge, so it is looked up again by control in the
            // original array.
            int offsetY = _topRow.First(s => s.c == ctrl).offsetY;
            ctrl.Location = new Point(left, topY + idx * rowH + offsetY);
        }

        foreach (var (ctrl, left, idx) in bPos)
        {
            int offsetY = _btnRow.First(s => s.c == ctrl).offsetY;
            ctrl.Location = new Point(left, btnY + idx * rowH + offsetY);
        }

        // The grid sits 2 pixels below the last button row, whose buttons are 27 high. Unwrapped
        // this gives 42 + 0 + 29 = 71, the designed top; with the button row wrapped it gives 42 +
        // 33 + 29 = 104.
        int gridTop = btnY + bPos.Max(p => p.Row) * rowH + 27 + 2;
        if (_grid.Top != gridTop)
        {
            _grid.Top = gridTop;
        }
    }

    /// <summary>
    /// Restores the logging flag. If the saved folder still exists, it shows that folder and
    /// reloads its listing with the current subfolder setting.
    /// </summary>
    private void LoadAppSettings()
    {
        var data = RdpProfiles.Load();
        _cbLog.Checked = data.LogEnabled;
        Logger.Enabled = data.LogEnabled;
        if (!string.IsNullOrWhiteSpace(data.LastFolder) &&
            Directory.Exists(data.LastFolder))
        {
            _txtFolder.Text = data.LastFolder;
            ReloadCurrentList();
        }
    }

    /// <summary>
    /// Loads the last used RDP profile, or the first profile when none was recorded, into the
    /// credential fields. A recorded name that no longer exists leaves the fields empty, which
    /// later makes ConnectRdpOnStartupAsync skip. A password that cannot be decrypted becomes
    /// empty.
    /// </summary>
    private void LoadRdpLastProfile()
    {
        var data = RdpProfiles.Load();
        if (data.Profiles.Count == 0)
        {
            return;
        }

        string name = data.LastProfile;
        if (name.Length == 0)
        {
            name = data.Profiles[0].Name;
        }

        var profile = data.Profiles.FirstOrDefault(x => x.Name == name);
        if (profile == null)
        {
            return;
        }

        _rdpServer = profile.Server;
        _rdpLogin = profile.Login;
        _rdpPassword = RdpProfiles.Unprotect(profile.Password);
        _rdpProfileName = profile.Name;
    }

    /// <summary>
    /// Tests the loaded credentials once the form is shown and displays a non-modal status window
    /// that closes itself after three seconds. TestConnection runs on a thread-pool thread, and the
    /// await resumes on the UI thread, so the label and _rdpConnected can be updated directly. An
    /// exception marks the connection as down.
    /// </summary>
    private async Task ConnectRdpOnStartupAsync()
    {
        if (_rdpServer.Length == 0 || _rdpLogin.Length == 0)
        {
            Logger.Info("ConnectRdpOnStartup: no profile (server/login empty), skipping auto-connect");
            return;
        }

        var status = new Form
        {
            Text = "FENVIVEX Filowa — подключение к RDS",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ShowInTaskbar = false,
            Icon = Icon
        };
        var lbl = new Label
        {
            AutoSize = false,
            Location = new Point(12, 12),
            Size = new Size(400, 40),
            TextAlign = ContentAlignment.TopLeft,
            Text = "Шлюз: " + _rdpServer + "\n\nПроверка подключения..."
        };
        var btnOk = new Button
        {
            Text = "OK",
            Size = new Size(90, 27),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        status.Controls.Add(lbl);
        status.Controls.Add(btnOk);
        // With the initial label the height is 12 + 40 + 8 + 27 + 12 = 99; it is recomputed below
        // once the result text is known.
        status.ClientSize = new Size(424, 12 + lbl.Height + 8 + btnOk.Height + 12);
        btnOk.Location = new Point(status.ClientSize.Width - btnOk.Width - 12, status.ClientSize.Height - btnOk.Height - 12);
        status.Show();

        string msg;
        try
        {
            var result = await Task.Run(() => Rdp.TestConnection(Rdp.ParseServers(_rdpServer), _rdpLogin, _rdpPassword));
            _rdpConnected = result.Ok;
            Logger.Info($"ConnectRdpOnStartup: ok={result.Ok}, msg='{result.Message}'");
            msg = (_rdpConnected ? "Подключение установлено." : "Не подключено.") + "\n\n" + result.Message;
        }
        catch (Exception ex)
        {
            _rdpConnected = false;
            Logger.Error("ConnectRdpOnStartup: exception: " + ex.Message);
            msg = "Не подключено.\n\n" + ex.Message;
        }

        lbl.Text = msg;
        lbl.ForeColor = _rdpConnected ? Color.FromArgb(0, 96, 0) : Color.FromArgb(160, 0, 0);

        // Measures the wrapped result text at a width of 400 and keeps at least the initial height
        // of 40. The window is then resized around the text and centred on the primary screen's
        // working area by hand, because StartPosition has no effect on a window that is already
        // shown.
        var size = TextRenderer.MeasureText(msg, lbl.Font, new Size(400, int.MaxValue), TextFormatFlags.WordBreak);
        lbl.Size = new Size(400, Math.Max(size.Height, 40));
        status.ClientSize = new Size(424, 12 + lbl.Height + 8 + btnOk.Height + 12);
        btnOk.Location = new Point(status.ClientSize.Width - btnOk.Width - 12, status.ClientSize.Height - btnOk.Height - 12);

        status.StartPosition = FormStartPosition.CenterScreen;
        status.Location = new Point(Math.Max(0, (Screen.PrimaryScreen!.WorkingArea.Width - status.Width) / 2),
                                    Math.Max(0, (Screen.PrimaryScreen!.WorkingArea.Height - status.Height) / 2));

        // The timer ticks once a second: the button reads OK (3), then OK (2), then OK (1), and
        // the third tick closes the window. Clicking OK stops the timer and closes the window at
        // once.
        int countdown = 3;
        btnOk.Text = $"OK ({countdown})";
        var timer = new System.Windows.Forms.Timer { Interval = 1000 };
        timer.Tick += (_, _) =>
        {
            countdown--;
            if (countdown <= 0)
            {
                timer.Stop();
                status.Close();
            }
            else
            {
                btnOk.Text = $"OK ({countdown})";
            }
        };
        btnOk.Click += (_, _) => { timer.Stop(); status.Close(); };
        timer.Start();

        // Refreshes the logoff button now that _rdpConnected is known.
        UpdateActionButtons();
    }

    /// <summary>
    /// Gives the form and the grid a flat grey look with a navy selection; header visual styles are
    /// switched off so that the custom header colours take effect.
    /// </summary>
    private void ApplyWin98Style()
    {
        Color win98 = Color.FromArgb(192, 192, 192);
        BackColor = win98;
        ForeColor = Color.Black;
        Font = new Font("Microsoft Sans Serif", 8.25F);

        _grid.EnableHeadersVisualStyles = false;
        _grid.BackgroundColor = win98;
        _grid.BorderStyle = BorderStyle.FixedSingle;
        _grid.GridColor = Color.FromArgb(128, 128, 128);
        _grid.RowHeadersVisible = false;
        _grid.DefaultCellStyle.BackColor = Color.White;
        _grid.DefaultCellStyle.ForeColor = Color.Black;
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 0, 128);
        _grid.DefaultCellStyle.SelectionForeColor = Color.White;
        _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 248, 248);
        _grid.ColumnHeadersDefaultCellStyle.BackColor = win98;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = win98;
        _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;
    }

    /// <summary>
    /// Rows whose check cell holds true; a null value counts as unchecked.
    /// </summary>
    private List<DataGridViewRow> CheckedRows() => _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[0].Value is bool b && b).ToList();

    /// <summary>
    /// Returns the rows that actions apply to, by priority: checked rows, else selected rows, else
    /// the last right-clicked row if it still exists, else none. With two rows checked and a third
    /// selected, only the two checked rows are used.
    /// </summary>
    private List<DataGridViewRow> GetActionRows()
    {
        var checkedRows = CheckedRows();
        if (checkedRows.Count > 0)
        {
            return checkedRows;
        }

        if (_grid.SelectedRows.Count > 0)
        {
            return _grid.SelectedRows.Cast<DataGridViewRow>().ToList();
        }

        if (_rightClickedRow >= 0 && _rightClickedRow < _grid.Rows.Count)
        {
            return new List<DataGridViewRow> { _grid.Rows[_rightClickedRow] };
        }

        return new List<DataGridViewRow>();
    }

    /// <summary>
    /// Derives the header box state from the row checks. No rows or no checks gives Unchecked, all
    /// checked gives Checked, and a mix such as 3 of 5 gives Indeterminate. _syncingCheckAll is
    /// raised around the write so the CheckedChanged handler does not rewrite the rows.
    /// </summary>
    private void UpdateCheckAllState()
    {
        var rows = _grid.Rows.Cast<DataGridViewRow>().ToList();
        int total = rows.Count;
        int checkedCount = rows.Count(r => r.Cells[0].Value is bool b && b);

        _syncingCheckAll = true;
        if (total == 0 || checkedCount == 0)
        {
            _chkAll.CheckState = CheckState.Unchecked;
        }
        else if (checkedCount == total)
        {
            _chkAll.CheckState = CheckState.Checked;
        }
        else
        {
            _chkAll.CheckState = CheckState.Indeterminate;
        }

        _syncingCheckAll = false;
    }

    /// <summary>
    /// Centres the header box on the header cell of column 0. The box is hidden when the rectangle
    /// is empty because the column is scrolled out of view, or when the position falls outside the
    /// grid. Example: a cell at X 0 that is 40 wide and 23 high puts the 14-pixel box at (13, 4).
    /// </summary>
    private void PositionCheckAll()
    {
        var rect = _grid.GetCellDisplayRectangle(0, -1, true);
        if (rect.Width <= 0 || rect.X < -_chkAll.Width || rect.X > _grid.Width)
        {
            _chkAll.Visible = false;
            return;
        }

        _chkAll.Visible = true;
        _chkAll.Location = new Point(
            rect.X + (rect.Width - _chkAll.Width) / 2,
            rect.Y + (rect.Height - _chkAll.Height) / 2
        );
    }

    /// <summary>
    /// Enables closing when any action row is marked open and moving when any row is marked not
    /// open. The logoff button follows only _rdpConnected, while the context menu item also needs a
    /// row with an account.
    /// </summary>
    private void UpdateActionButtons()
    {
        var actionRows = GetActionRows();
        bool anyOpen = actionRows.Any(r => r.Cells[2].Value?.ToString() == "Да");
        bool anyClosed = actionRows.Any(r => r.Cells[2].Value?.ToString() == "Нет");
        _btnClose.Enabled = anyOpen;
        _btnMove.Enabled = anyClosed;
        _btnRdpKick.Enabled = _rdpConnected;

        // Лог — только при изменении состояния, не на каждом тике UI.
        if (_lastBtnClose != _btnClose.Enabled ||
            _lastBtnMove != _btnMove.Enabled ||
            _lastBtnRdpKick != _btnRdpKick.Enabled)
        {
            _lastBtnClose = _btnClose.Enabled;
            _lastBtnMove = _btnMove.Enabled;
            _lastBtnRdpKick = _btnRdpKick.Enabled;
            Logger.Info(
                $"UpdateActionButtons: rows={actionRows.Count}, anyOpen={anyOpen}, anyClosed={anyClosed}, " +
                $"rdpConnected={_rdpConnected}, btnClose={_btnClose.Enabled}, btnMove={_btnMove.Enabled}, btnRdpKick={_btnRdpKick.Enabled}");
        }
    }

    /// <summary>
    /// Shows the modal profile dialog. It returns the entered server, login and password plus the
    /// outcome of the last test run in the dialog, or null on Cancel. Profile edits go to
    /// data.Profiles in place, so each Save(data) writes them together with the other stored
    /// settings. On OK the fields are also stored under the name in the combo box, creating the
    /// profile if it is new, and that name becomes the last profile; a blank name stores no profile
    /// and clears the last profile.
    /// </summary>
    private (string Server, string Login, string Password, bool Connected)? ShowRdpSettings()
    {
        var data = RdpProfiles.Load();
        var profiles = data.Profiles;

        using var dialog = new Form
        {
            Text = "Настройка RDP/RDS",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(440, 320),
            Icon = Icon
        };

        dialog.Controls.AddRange(
        [
            new Label { Text = "Профиль:", Location = new Point(12, 15), AutoSize = true },
            new Label { Text = "Шлюз RDS:", Location = new Point(12, 47), AutoSize = true },
            new Label { Text = "Логин:", Location = new Point(12, 79), AutoSize = true },
            new Label { Text = "Пароль:", Location = new Point(12, 111), AutoSize = true }
        ]);

        // The combo box is editable: typing a new name and pressing Save creates a profile with
        // that name.
        var cboProfile = new ComboBox { Location = new Point(80, 12), Size = new Size(220, 21), DropDownStyle = ComboBoxStyle.DropDown };
        foreach (var p in profiles) cboProfile.Items.Add(p.Name);
        if (_rdpProfileName.Length > 0 && profiles.Any(x => x.Name == _rdpProfileName))
        {
            cboProfile.Text = _rdpProfileName;
        }

        var btnSave = new Button { Text = "Сохранить", Location = new Point(308, 9), Size = new Size(62, 25) };
        var btnDelete = new Button { Text = "Удалить", Location = new Point(374, 9), Size = new Size(58, 25) };

        var txtServer = new TextBox { Location = new Point(130, 44), Size = new Size(298, 23), Text = _rdpServer };
        var txtLogin = new TextBox { Location = new Point(130, 76), Size = new Size(298, 23), Text = _rdpLogin };
        var txtPassword = new TextBox { Location = new Point(130, 108), Size = new Size(298, 23), UseSystemPasswordChar = true, Text = _rdpPassword };
        var lblResult = new Label { Location = new Point(12, 180), Size = new Size(416, 50), Text = "Шлюз RDS (Connection Broker) или серверы фермы через запятую. Серверы фермы определяются автоматически." };

        dialog.Controls.AddRange([cboProfile, btnSave, btnDelete, txtServer, txtLogin, txtPassword, lblResult]);

        var btnTest = new Button { Text = "Проверить связь", Location = new Point(12, 144), Size = new Size(130, 27) };

        var btnOk = new Button { Text = "OK", Location = new Point(248, 282), Size = new Size(75, 27), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = "Отмена", Location = new Point(335, 282), Size = new Size(75, 27), DialogResult = DialogResult.Cancel };

        dialog.Controls.AddRange([btnTest, btnOk, btnCancel]);
        dialog.AcceptButton = btnOk;
        dialog.CancelButton = btnCancel;

        // Selecting a stored profile fills the fields and decrypts its password.
        cboProfile.SelectedIndexChanged += (_, _) =>
        {
            var p = profiles.FirstOrDefault(x => x.Name == cboProfile.Text);
            if (p == null) return;
            txtServer.Text = p.Server;
            txtLogin.Text = p.Login;
            txtPassword.Text = RdpProfiles.Unprotect(p.Password);
        };
        // Saves the fields under the typed name at once, creating the profile and its combo item
        // if needed; the password is DPAPI-encrypted through RdpProfiles.Protect before storage.
        btnSave.Click += (_, _) =>
        {
            string name = cboProfile.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("Укажите имя профиля.", "Профиль", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var p = profiles.FirstOrDefault(x => x.Name == name);
            if (p == null)
            {
                p = new RdpProfile { Name = name };
                profiles.Add(p);
                cboProfile.Items.Add(name);
            }

            p.Server = txtServer.Text.Trim();
            p.Login = txtLogin.Text.Trim();
            p.Password = RdpProfiles.Protect(txtPassword.Text);
            cboProfile.Text = name;
            RdpProfiles.Save(data);
            MessageBox.Show("Профиль «" + name + "» сохранён.", "Профиль", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        // After confirmation, deletes the profile named in the combo box and clears the name and
        // password fields; server and login stay filled.
        btnDelete.Click += (_, _) =>
        {
            string name = cboProfile.Text.Trim();
            var p = profiles.FirstOrDefault(x => x.Name == name);
            if (p == null) return;
            if (MessageBox.Show("Удалить профиль «" + name + "»?", "Профиль", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            profiles.Remove(p);
            cboProfile.Items.Remove(name);
            cboProfile.Text = "";
            txtPassword.Text = "";
            RdpProfiles.Save(data);
        };

        // Set only by the test button and returned as Connected, so it stays false unless the
        // latest test in this dialog succeeded.
        bool connected = false;
        btnTest.Click += async (_, _) =>
            {
                string server = txtServer.Text.Trim();
                string login = txtLogin.Text.Trim();
                string password = txtPassword.Text;
                if (server.Length == 0 || login.Length == 0)
                {
                    lblResult.Text = "Укажите адрес сервера и логин.";
                    return;
                }

                btnTest.Enabled = false;
                lblResult.Text = "Проверка связи...";
                try
                {
                    (bool ok, string message) = await Task.Run(() => Rdp.TestConnection(Rdp.ParseServers(server), login, password));
                    // The dialog may have been closed while the test ran on the thread pool; its
                    // controls are then disposed and must not be touched.
                    if (dialog.IsDisposed) return;
                    connected = ok;
                    lblResult.Text = message;
                }
                catch (Exception ex)
                {
                    if (dialog.IsDisposed) return;
                    connected = false;
                    lblResult.Text = "Соединение не установлено: " + ex.Message;
                }
                finally
                {
                    if (!dialog.IsDisposed) btnTest.Enabled = true;
                }
            };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return null;
        }

        string profileName = cboProfile.Text.Trim();
        if (profileName.Length > 0)
        {
            var p = profiles.FirstOrDefault(x => x.Name == profileName);
            if (p == null)
            {
                p = new RdpProfile { Name = profileName };
                profiles.Add(p);
            }

            p.Server = txtServer.Text.Trim();
            p.Login = txtLogin.Text.Trim();
            p.Password = RdpProfiles.Protect(txtPassword.Text);
        }

        data.LastProfile = profileName;
        _rdpProfileName = profileName;
        RdpProfiles.Save(data);

        return (txtServer.Text.Trim(), txtLogin.Text.Trim(), txtPassword.Text, connected);
    }

    /// <summary>
    /// Logs off the RDP sessions of the accounts in column 4 of the action rows. Blank accounts are
    /// dropped, and duplicates are removed case-sensitively here, while FindSessions matches
    /// case-insensitively. The session search and the logoff run on the thread pool, and the user
    /// confirms the listed sessions first. Both logoff controls are disabled while this runs and
    /// are restored to _rdpConnected in finally, including on early returns.
    /// </summary>
    private async void TerminateRdpSessions()
    {
        Logger.Debug(
            $"TerminateRdpSessions: entered, _rdpConnected={_rdpConnected}, " +
            $"_rdpServer='{_rdpServer}', _rdpLogin='{_rdpLogin}', _rdpProfileName='{_rdpProfileName}'");

        if (!_rdpConnected)
        {
            Logger.Warn("TerminateRdpSessions: blocked because _rdpConnected=false");
            return;
        }

        var rows = GetActionRows();
        Logger.Debug($"TerminateRdpSessions: actionRows={rows.Count}");
        foreach (var r in rows)
        {
            // Tag holds the row's FileInfo, set by LoadFiles.
            var entry = (FileInfo)r.Tag!;
            Logger.Debug(
                $"TerminateRdpSessions: row index={r.Index} name='{entry.Name}' " +
                $"account='{r.Cells[4].Value}' deleted='{r.Cells[5].Value}'");
        }
        var logins = rows.Select(r => r.Cells[4].Value?.ToString() ?? "")
                         .Where(n => !string.IsNullOrWhiteSpace(n))
                         .Distinct()
                         .ToList();
        Logger.Info("TerminateRdpSessions: collected logins=[" + string.Join(", ", logins) + "]");
        if (logins.Count == 0)
        {
            Logger.Warn("TerminateRdpSessions: no account names in selected rows");
            MessageBox.Show("Не найдено учётных записей в выбранных строках.", "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        _btnRdpKick.Enabled = false;
        _ctxRdpKick.Enabled = false;
        Logger.Info($"TerminateRdpSessions: logins=[{string.Join(", ", logins)}] server='{_rdpServer}'");
        try
        {
            List<Rdp.Session> sessions;
            try
            {
                sessions = await Task.Run(() =>
                    Rdp.FindSessions(Rdp.ParseServers(_rdpServer), _rdpLogin, _rdpPassword, logins));
                Logger.Info($"TerminateRdpSessions: found {sessions.Count} sessions");
                foreach (var s in sessions)
                {
                    Logger.Debug($"TerminateRdpSessions: session id={s.Id} server={s.Server} name={s.Name} user={s.User} state={s.State}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("TerminateRdpSessions: exception finding sessions: " + ex.Message);
                MessageBox.Show("Не удалось подключиться к серверу: " + ex.Message, "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (sessions.Count == 0)
            {
                Logger.Warn("TerminateRdpSessions: no active sessions found");
                MessageBox.Show("Активных сессий для этих учётных записей на серверах фермы не найдено.", "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string list = string.Join("\n", sessions.Select(s => $"ID {s.Id}: {s.Server}/{s.Name}  ({s.User})  [{s.StateText}]"));
            if (MessageBox.Show(
                    $"Найдено сессий:\n{list}\n\nЗавершить их (пользователь будет разлогинен)?",
                    "Завершить сессию RDP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                Logger.Info("TerminateRdpSessions: user cancelled");
                return;
            }

            // failed is the number of sessions still not logged off after both passes in
            // LogoffSessions.
            var (done, failed) = await Task.Run(() =>
                Rdp.LogoffSessions(sessions.Select(s => (s.Server, s.Id)), _rdpLogin, _rdpPassword));
            Logger.Info($"TerminateRdpSessions: terminated {done}/{sessions.Count}, failed={failed}");
            MessageBox.Show(
                $"Завершено сессий: {done} из {sessions.Count}." + (failed > 0 ? $"\nНе удалось: {failed}." : ""),
                "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            _btnRdpKick.Enabled = _rdpConnected;
            _ctxRdpKick.Enabled = _rdpConnected;
        }
    }

    /// <summary>
    /// Logs off the sessions of the given accounts. Without sessions it looks them up and asks for
    /// confirmation itself. When sessions are supplied, the caller has already listed and confirmed
    /// them, so logoff starts at once. Errors during logoff are only logged.
    /// </summary>
    private async Task TerminateRdpForAccountsAsync(List<string> accounts, List<Rdp.Session>? sessions = null)
    {
        try
        {
            if (sessions == null)
            {
                try
                {
                    sessions = await Task.Run(() =>
                        Rdp.FindSessions(Rdp.ParseServers(_rdpServer), _rdpLogin, _rdpPassword, accounts));
                    Logger.Info($"TerminateRdpForAccounts: found {sessions.Count} sessions for [{string.Join(", ", accounts)}]");
                    foreach (var s in sessions)
                    {
                        Logger.Debug($"TerminateRdpForAccounts: session id={s.Id} server={s.Server} user={s.User} state={s.State}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error("TerminateRdpForAccounts: exception finding sessions: " + ex.Message);
                    MessageBox.Show("Не удалось подключиться к серверу: " + ex.Message,
                        "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (sessions.Count == 0)
                {
                    Logger.Warn("TerminateRdpForAccounts: no active sessions found");
                    MessageBox.Show("Активных RDP-сессий для этих учётных записей не найдено.",
                        "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string list = string.Join("\n", sessions.Select(s => $"ID {s.Id}: {s.Server}/{s.Name}  ({s.User})  [{s.StateText}]"));
                if (MessageBox.Show(
                        $"Найдено сессий:\n{list}\n\nЗавершить их (пользователь будет разлогинен)?",
                        "Завершить сессию RDP", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    Logger.Info("TerminateRdpForAccounts: user cancelled");
                    return;
                }
            }

            var (done, failed) = await Task.Run(() =>
                Rdp.LogoffSessions(sessions.Select(s => (s.Server, s.Id)), _rdpLogin, _rdpPassword));
            Logger.Info($"TerminateRdpForAccounts: terminated {done}/{sessions.Count}, failed={failed}");
            MessageBox.Show(
                $"Завершено сессий: {done} из {sessions.Count}." + (failed > 0 ? $"\nНе удалось: {failed}." : ""),
                "Завершить сессию RDP", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Logger.Error("TerminateRdpForAccounts: exception during termination: " + ex.Message);
        }
    }

    /// <summary>
    /// Picks a folder, stores it as the last folder, and lists it with the current subfolder
    /// option.
    /// </summary>
    private void SelectFolder()
    {
        using var dialog = new FolderBrowserDialog();
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        _txtFolder.Text = dialog.SelectedPath;
        SaveLastFolder(dialog.SelectedPath);
        var option = _cbSubfolders.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        LoadFiles(EnumerateFilesSkippingDenied(dialog.SelectedPath, option).Select(f => new FileInfo(f)));
    }

    /// <summary>
    /// Lists only the chosen file but stores its directory as the current folder, so a later
    /// Refresh lists the whole directory.
    /// </summary>
    private void SelectFile()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Выберите файл",
            Filter = "Диски профилей (*.vhdx;*.vhd)|*.vhdx;*.vhd|Все файлы (*.*)|*.*"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        _txtFolder.Text = Path.GetDirectoryName(dialog.FileName) ?? "";
        SaveLastFolder(_txtFolder.Text);
        LoadFiles(new[] { new FileInfo(dialog.FileName) });
    }

    /// <summary>
    /// Stores the last folder; if writing fails, the previously stored folder remains.
    /// </summary>
    private static void SaveLastFolder(string folder)
    {
        try
        {
            var data = RdpProfiles.Load();
            data.LastFolder = folder;
            RdpProfiles.Save(data);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the listing. For each file it reads the ACL owner, derives an account from the name
    /// and checks whether the file is locked, all synchronously on the UI thread; it then starts AD
    /// resolution if that is enabled. The AD cache is cleared so names are looked up afresh. Rows
    /// start unchecked with an empty deleted column, and the date is the last write time in
    /// day.month.year hour:minute form.
    /// </summary>
    private void LoadFiles(IEnumerable<FileInfo> files)
    {
        _files = files.ToList();
        _grid.Rows.Clear();
        _adCache.Clear();
        foreach (var f in _files)
        {
            string owner = GetOwner(f);
            string preAccount = GetAccountFromFileName(f) ?? "";
            int idx = _grid.Rows.Add(
                false,
                f.Name,
                IsFileOpen(f.FullName) ? "Да" : "Нет",
                f.LastWriteTime.ToString("dd.MM.yyyy HH:mm"),
                preAccount,
                "",
                owner);
            _grid.Rows[idx].Tag = f;
        }

        if (_cbAd.Checked)
        {
            ResolveAccountsViaAd();
        }

        _btnExport.Enabled = _files.Count > 0;
        UpdateCheckAllState();
    }

    /// <summary>
    /// Matches a base name made of a SID, an underscore and a user name, capturing the user name:
    /// S-1-5-21-1-2-3-1001_user1 gives user1.
    /// </summary>
    private static readonly Regex VhdxSidUserPattern = new(@"^S-1-\d+(?:-\d+)+_(?<Name>.+)$", RegexOptions.Compiled);
    /// <summary>
    /// Finds a SID anywhere in the base name between word boundaries: disk-S-1-5-21-1-2-3-1001
    /// gives S-1-5-21-1-2-3-1001, which ResolveNameInAd then translates.
    /// </summary>
    private static readonly Regex SidPattern = new(@"\bS-1-\d+(?:-\d+)+\b", RegexOptions.Compiled);

    /// <summary>
    /// Derives an account name only for .vhdx and .vhd files, ignoring case. It returns the user
    /// part of SID_name, else an embedded SID, else the whole base name. Other files return null,
    /// which LoadFiles shows as an empty account.
    /// </summary>
    private static string? GetAccountFromFileName(FileInfo file)
    {
        string ext = Path.GetExtension(file.Name);
        if (!ext.Equals(".vhdx", StringComparison.OrdinalIgnoreCase) &&
            !ext.Equals(".vhd", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string baseName = Path.GetFileNameWithoutExtension(file.Name);

        var vhdxMatch = VhdxSidUserPattern.Match(baseName);
        if (vhdxMatch.Success)
        {
            return vhdxMatch.Groups["Name"].Value;
        }

        var sidMatch = SidPattern.Match(baseName);
        if (sidMatch.Success)
        {
            return sidMatch.Value;
        }

        return baseName;
    }

    /// <summary>
    /// Resolves the distinct non-blank names of column 4 through ResolveNameInAd on a thread-pool
    /// thread; the folder, file and export buttons are disabled meanwhile. The finally block
    /// marshals whatever was resolved back to the UI thread with BeginInvoke, even if a lookup
    /// threw part-way, and rewrites every row whose account matches a resolved name. Deleted then
    /// shows Да for true and Нет for false, and stays empty when unknown.
    /// </summary>
    private void ResolveAccountsViaAd()
    {
        if (_files.Count == 0)
        {
            return;
        }

        var names = _grid.Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells[4].Value?.ToString() ?? "")
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();

        _btnSelect.Enabled = false;
        _btnFile.Enabled = false;
        _btnExport.Enabled = false;
        _btnExport.Text = "Идёт запрос к AD...";

        ThreadPool.QueueUserWorkItem(_ =>
        {
            var resolved = new Dictionary<string, (string Account, bool? IsDeleted)>();
            try
            {
                foreach (var name in names)
                {
                    resolved[name] = ResolveNameInAd(name);
                }
            }
            finally
            {
                BeginInvoke((Action)(() =>
                {
                    foreach (DataGridViewRow r in _grid.Rows)
                    {
                        string name = r.Cells[4].Value?.ToString() ?? "";
                        if (resolved.TryGetValue(name, out var a))
                        {
                            r.Cells[4].Value = a.Account;
                            r.Cells[5].Value = a.IsDeleted == true ? "Да" : (a.IsDeleted == false ? "Нет" : "");
                        }
                    }

                    _btnSelect.Enabled = true;
                    _btnFile.Enabled = true;
                    _btnExport.Enabled = _files.Count > 0;
                    _btnExport.Text = "Выгрузить (CSV/TXT)";
                }));
            }
        });
    }

    /// <summary>
    /// Returns the display name and a deleted flag for one name, from the cache when present. A SID
    /// is translated to an account name without domain, and a SID that cannot be mapped is reported
    /// as deleted. Other names are looked up in the current domain by sAMAccountName and then by
    /// display name; if neither is found, the name is reported as deleted. Any other failure, such
    /// as an unreachable domain, keeps the name with an unknown (null) flag. Every outcome is
    /// cached.
    /// </summary>
    private (string Account, bool? IsDeleted) ResolveNameInAd(string name)
    {
        if (_adCache.TryGetValue(name, out var cached))
        {
            return cached;
        }

        // The default result is the name unchanged with deletion unknown.
        var result = (name, (bool?)null);

        if (name.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var sid = new SecurityIdentifier(name);
                var acc = (NTAccount)sid.Translate(typeof(NTAccount));
                result.Item1 = StripDomain(acc.Value);
                result.Item2 = false;
            }
            catch (IdentityNotMappedException)
            {
                result.Item2 = true;
            }
            catch
            {
            }

            _adCache[name] = result;
            return result;
        }

        try
        {
            using var ctx = new PrincipalContext(ContextType.Domain);
            var principal = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, name);
            // Query by example: a UserPrincipal with only DisplayName set searches for a user with
            // that display name.
            principal ??= new PrincipalSearcher(new UserPrincipal(ctx) { DisplayName = name }).FindOne() as UserPrincipal;

            if (principal != null)
            {
                // Uses the account's sAMAccountName, or the input name if that is empty.
                result.Item1 = string.IsNullOrWhiteSpace(principal.SamAccountName) ? name : principal.SamAccountName;
                result.Item2 = false;
            }
            else
            {
                result.Item2 = true;
            }
        }
        catch
        {
        }

        _adCache[name] = result;
        return result;
    }

    /// <summary>
    /// Reads the owner SID from the file's security descriptor and translates it to an account name
    /// without domain. The returned text also covers the failure cases: no owner, an unmappable SID
    /// shown as SID: plus its value, access denied, a file system without ACL support, and any
    /// other error.
    /// </summary>
    private static string GetOwner(FileInfo file)
    {
        try
        {
            var sid = file.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            if (sid == null)
            {
                return "Неизвестно";
            }

            try
            {
                return StripDomain(((NTAccount)sid.Translate(typeof(NTAccount))).Value);
            }
            catch (IdentityNotMappedException)
            {
                return "SID: " + sid.Value;
            }
        }
        catch (UnauthorizedAccessException)
        {
            return "Нет доступа";
        }
        catch (PlatformNotSupportedException)
        {
            return "ACL не поддерживается (FAT/exFAT/сеть?)";
        }
        catch (Exception)
        {
            return "Ошибка чтения";
        }
    }

    private static string StripDomain(string accountName)
    {
        if (!accountName.Contains('\\'))
        {
            return accountName;
        }

        return accountName.Substring(accountName.LastIndexOf('\\') + 1);
    }

    /// <summary>
    /// Counts a file as open if it cannot be opened for reading with no sharing. Any IOException, a
    /// sharing violation but also for example a missing file, yields true; access denied yields
    /// false.
    /// </summary>
    private static bool IsFileOpen(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Closes the network-open handles of the action rows marked open. It indexes the server's
    /// open-file list by file name, collects the entries matching each row, closes them after
    /// confirmation and then checks every processed row again. A row with no entry that is no
    /// longer locked locally is stale: it is marked not open, and if a connection exists, the RDP
    /// sessions of those rows' accounts are offered for logoff. When there are neither matches nor
    /// stale rows, it shows the wanted paths beside up to 15 paths the service reports.
    /// </summary>
    private async void CloseSelectedFiles()
    {
        var rows = GetActionRows();
        if (rows.Count == 0)
        {
            return;
        }

        Logger.Info($"CloseSelectedFiles: attempt for {rows.Count} rows");

        foreach (DataGridViewRow r in rows)
        {
            var entry = (FileInfo)r.Tag!;
            Logger.Debug($"CloseSelectedFiles: row index={r.Index} name='{entry.Name}' open='{r.Cells[2].Value}'");
        }

        var openRows = rows.Where(r => r.Cells[2].Value?.ToString() == "Да").ToList();
        if (openRows.Count == 0)
        {
            MessageBox.Show("Выбранные файлы не открыты.", "Закрыть", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var openFiles = OpenFiles.GetOpenFiles();
        var matches = new List<(int Id, string Path, string User)>();
        Logger.Debug($"CloseSelectedFiles: openFiles.Count={openFiles.Count}");
        foreach (var (id, path, user) in openFiles)
        {
            Logger.Debug($"CloseSelectedFiles: service entry id={id} user='{user}' path='{path}'");
        }

        // Indexes the open entries by normalized file name, ignoring case, so each row looks only
        // at entries with the same name.
        var byName = new Dictionary<string, List<(int Id, string Path, string User)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in openFiles)
        {
            string key = NormalizePath(Path.GetFileName(entry.Path));
            if (!byName.TryGetValue(key, out var list))
            {
                list = new List<(int, string, string)>();
                byName[key] = list;
            }

            list.Add(entry);
        }

        var staleOpen = new List<(string Name, string Path, string Account)>();
        foreach (var row in openRows)
        {
            string localPath = NormalizePath(((FileInfo)row.Tag!).FullName);
            string localName = Path.GetFileName(localPath);
            string account = row.Cells[4].Value?.ToString() ?? "";
            Logger.Debug($"CloseSelectedFiles: looking for local path='{localPath}' fileName='{localName}'");
            bool matched = false;

            if (byName.TryGetValue(localName, out var candidates))
            {
                Logger.Debug($"CloseSelectedFiles: '{localName}' found in service byName with {candidates.Count} candidate(s)");
                foreach (var entry in candidates)
                {
                    // PathsMatch accepts a full-path match, a path ending in the file name, or
                    // equal file names, so any candidate with the same name matches whatever its
                    // folder. An entry id is added only once, even if several rows match it.
                    bool same = PathsMatch(entry.Path, localPath, localName);
                    Logger.Debug($"CloseSelectedFiles:   candidate id={entry.Id} path='{entry.Path}' PathsMatch={same}");
                    if (same)
                    {
                        Logger.Debug($"CloseSelectedFiles: MATCH id={entry.Id} path='{entry.Path}' (wanted='{localPath}')");
                        if (!matches.Any(m => m.Id == entry.Id))
                        {
                            matches.Add(entry);
                        }

                        matched = true;
                    }
                }
            }
            else
            {
                Logger.Debug($"CloseSelectedFiles: '{localName}' NOT in service byName; byName keys=[{string.Join(" | ", byName.Keys)}]");
            }

            // A row with no service entry that can now be opened exclusively is treated as already
            // closed.
            bool stillOpen = IsFileOpen(((FileInfo)row.Tag!).FullName);
            Logger.Debug($"CloseSelectedFiles: '{localName}' matched={matched}, IsFileOpen={stillOpen}");
            if (!matched && !stillOpen)
            {
                staleOpen.Add((localName, localPath, account));
                row.Cells[2].Value = "Нет";
                Logger.Debug(
                    $"CloseSelectedFiles: '{localName}' -> staleOpen (not in service, IsFileOpen=false)");
            }
        }

        Logger.Debug($"CloseSelectedFiles: matches.Count={matches.Count}, staleOpen.Count={staleOpen.Count}");

        // Refreshes the buttons because stale rows were just switched to not open.
        if (staleOpen.Count > 0)
        {
            UpdateActionButtons();
        }

        if (matches.Count == 0)
        {
            if (staleOpen.Count > 0)
            {
                // The accounts of the stale rows, with blanks dropped and duplicates removed
                // ignoring case, are the candidates for session logoff.
                var accounts = staleOpen.Select(s => s.Account)
                    .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                Logger.Debug(
                    $"CloseSelectedFiles: staleOpen={staleOpen.Count}, " +
                    $"accounts=[{string.Join(", ", accounts)}], _rdpConnected={_rdpConnected}");
                string baseMsg =
                    "Файл(ы) не значатся в списке открытых службой и не заблокированы (уже закрыты):\n" +
                    string.Join("\n", staleOpen.Select(s => s.Name));

                if (_rdpConnected && accounts.Count > 0)
                {
                    List<Rdp.Session> sessions;
                    try
                    {
                        sessions = await Task.Run(() =>
                            Rdp.FindSessions(Rdp.ParseServers(_rdpServer), _rdpLogin, _rdpPassword, accounts));
                        Logger.Info(
                            $"CloseSelectedFiles: stale-check found {sessions.Count} sessions for [{string.Join(", ", accounts)}]");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("CloseSelectedFiles: exception checking sessions: " + ex.Message);
                        // A failed session lookup is treated as no sessions, so the user sees only
                        // the already-closed message.
                        sessions = new List<Rdp.Session>();
                    }

                    if (sessions.Count == 0)
                    {
                        Logger.Info("CloseSelectedFiles: file(s) already closed, no active RDP sessions");
                        MessageBox.Show(
                            baseMsg + "\n\nАктивных RDP-сессий для этих учётных записей нет.",
                            "Закрыть", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    string list = string.Join("\n",
                        sessions.Select(s => $"ID {s.Id}: {s.Server}/{s.Name}  ({s.User})  [{s.StateText}]"));
                    string msg = baseMsg +
                        $"\n\nНайдены активные RDP-сессии учётной записи {string.Join(", ", accounts)}:\n{list}\n\n" +
                        "Завершить их, чтобы освободить файл(ы)?";
                    if (MessageBox.Show(msg, "Закрыть", MessageBoxButtons.YesNo, MessageBoxIcon.Question) ==
                        DialogResult.Yes)
                    {
                        Logger.Info("CloseSelectedFiles: terminating RDP session(s) for accounts=[" +
                                    string.Join(", ", accounts) + "]");
                        // The sessions found here are passed on, so TerminateRdpForAccountsAsync
                        // skips its own lookup and confirmation; every open row is checked again
                        // afterwards.
                        await TerminateRdpForAccountsAsync(accounts, sessions);
                        foreach (var r in openRows)
                        {
                            var entry = (FileInfo)r.Tag!;
                            r.Cells[2].Value = IsFileOpen(entry.FullName) ? "Да" : "Нет";
                        }

                        UpdateActionButtons();
                    }

                    return;
                }

                MessageBox.Show(baseMsg, "Закрыть",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Nothing matched and nothing is stale, so the normalized paths that were sought are
            // listed beside the first 15 paths the service reported, which makes a path mismatch
            // visible.
            var wanted = openRows.Select(r => NormalizePath(((FileInfo)r.Tag!).FullName)).ToList();
            var offered = openFiles.Take(15).Select(x => x.Path).ToList();
            MessageBox.Show(
                "Не найдено открытых файлов через службу «Открытые файлы».\n\n" +
                "ПУТИ ВЫБРАННЫХ ФАЙЛОВ:\n" + string.Join("\n", wanted) + "\n\n" +
                "ПУТИ, КОТОРЫЕ ВИДИТ СЛУЖБА (до 15):\n" +
                (offered.Count > 0 ? string.Join("\n", offered) : "(пусто — открытых по сети нет)"),
                "Закрыть", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string names = string.Join("\n", matches.Select(m => $"ID {m.Id}: {m.Path}  ({m.User})"));
        if (MessageBox.Show(
                "Найдено открытых файлов:\n" + names + "\n\nЗакрыть их (как в оснастке «Управление компьютером»)?",
                "Закрыть файл", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // CloseFile reports success per id; failures show only as the difference from
        // matches.Count.
        int closed = 0;
        foreach (var m in matches)
        {
            bool ok = OpenFiles.CloseFile(m.Id);
            Logger.Debug($"CloseSelectedFiles: CloseFile id={m.Id} path='{m.Path}' -> {(ok ? "OK" : "FAIL")}");
            if (ok)
            {
                closed++;
            }
        }

        Logger.Info($"CloseSelectedFiles: closed {closed}/{matches.Count}");

        // Checks each processed row again, because a closed network handle does not guarantee that
        // the file is free.
        foreach (var r in openRows)
        {
            var entry = (FileInfo)r.Tag!;
            r.Cells[2].Value = IsFileOpen(entry.FullName) ? "Да" : "Нет";
        }

        UpdateActionButtons();
        MessageBox.Show($"Закрыто: {closed} из {matches.Count}.", "Закрыть", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Trims spaces and trailing separators and turns forward slashes into backslashes, so "
    /// C:/Share/a.vhdx/ " becomes C:\Share\a.vhdx. Case is left unchanged; callers compare ignoring
    /// case.
    /// </summary>
    private static string NormalizePath(string path) => path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Replace('/', '\\');

    /// <summary>
    /// The caller passes localFullPath already normalized, and fileName is its file name.
    /// </summary>
    private static bool PathsMatch(string entryPath, string localFullPath, string fileName)
    {
        string ep = NormalizePath(entryPath); // localFullPath уже нормализован вызывающим
        if (string.IsNullOrEmpty(ep))
        {
            return false;
        }

        return ep.Equals(localFullPath, StringComparison.OrdinalIgnoreCase) ||
               ep.EndsWith("\\" + fileName, StringComparison.OrdinalIgnoreCase) ||
               Path.GetFileName(ep).Equals(fileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the action rows marked not open into a chosen folder under their own names, skipping
    /// files already in that folder, then reloads the listing. Open rows are ignored. A failed
    /// move, for example when a file with that name already exists in the target, is collected and
    /// reported with the others.
    /// </summary>
    private void MoveSelectedFiles()
    {
        var rows = GetActionRows();
        var closedRows = rows.Where(r => r.Cells[2].Value?.ToString() == "Нет").ToList();
        if (closedRows.Count == 0)
        {
            MessageBox.Show("Нет выбранных файлов со статусом «Нет». Открытые файлы перемещать нельзя.", "Переместить", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new FolderBrowserDialog
        {
            Description = "Выберите папку, куда переместить файлы",
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        string target = dialog.SelectedPath;
        var failed = new List<string>();
        foreach (var r in closedRows)
        {
            var entry = (FileInfo)r.Tag!;
            string fromPath = entry.FullName;
            // Compares directories with trailing backslashes stripped, so C:\Target\ and C:\Target
            // count as the same folder; the comparison is case-sensitive.
            if (Path.GetDirectoryName(fromPath)?.TrimEnd('\\') == target.TrimEnd('\\'))
            {
                continue;
            }

            try
            {
                File.Move(fromPath, Path.Combine(target, Path.GetFileName(fromPath)));
            }
            catch (Exception ex)
            {
                failed.Add(Path.GetFileName(fromPath) + ": " + ex.Message);
            }
        }

        ReloadCurrentList();
        if (failed.Count > 0)
        {
            MessageBox.Show("Не удалось переместить:\n" + string.Join("\n", failed), "Переместить", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            MessageBox.Show($"Перемещено файлов: {closedRows.Count}.", "Переместить", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Rescans the folder in the text box with the current subfolder option; a blank or missing
    /// folder empties the grid instead.
    /// </summary>
    private void ReloadCurrentList()
    {
        if (string.IsNullOrWhiteSpace(_txtFolder.Text) || !Directory.Exists(_txtFolder.Text))
        {
            _files = new List<FileInfo>();
            _grid.Rows.Clear();
            UpdateActionButtons();
            return;
        }

        var option = _cbSubfolders.Checked ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        LoadFiles(EnumerateFilesSkippingDenied(_txtFolder.Text, option).Select(f => new FileInfo(f)));
    }

    // Directory.EnumerateFiles stops at the first subfolder that denies access; such subfolders are passed over.
    private static List<string> EnumerateFilesSkippingDenied(string folder, SearchOption option)
    {
        // Only denials on subfolders are caught, in the recursion below; an
        // UnauthorizedAccessException on the starting folder reaches the caller.
        var files = Directory.GetFiles(folder).ToList();
        if (option == SearchOption.AllDirectories)
        {
            foreach (string dir in Directory.GetDirectories(folder))
            {
                try
                {
                    files.AddRange(EnumerateFilesSkippingDenied(dir, option));
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        return files;
    }

    /// <summary>
    /// Searches cell texts ignoring case, starting just after the current cell and moving right,
    /// then through the following rows, wrapping from the last row to the first; column 0 is
    /// skipped. Cells are walked by a linear position, row * columns + column. With 7 columns and
    /// the current cell at row 2, column 6, i = 1 gives position 21, which is row 3, column 0 and
    /// is skipped; i = 2 gives row 3, column 1. The last step reaches the current cell again, so a
    /// single match is found again.
    /// </summary>
    private void FindNext()
    {
        string text = _txtSearch.Text.Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        int startRow = _grid.CurrentCell?.RowIndex ?? 0;
        int startCol = _grid.CurrentCell?.ColumnIndex ?? 0;
        int cols = _grid.Columns.Count;
        int total = _grid.Rows.Count * cols;
        if (total == 0)
        {
            return;
        }

        for (int i = 1; i <= total; i++)
        {
            int pos = startRow * cols + startCol + i;
            // The row wraps modulo the row count: with 4 rows and 7 columns, position 28 maps back
            // to row 0.
            int r = (pos / cols) % _grid.Rows.Count;
            int c = pos % cols;
            if (c == 0)
            {
                continue;
            }

            string? val = _grid.Rows[r].Cells[c].Value?.ToString();
            if (val != null && val.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _grid.ClearSelection();
                _grid.CurrentCell = _grid.Rows[r].Cells[c];
                _grid.Rows[r].Selected = true;
                // Scrolls the matching row to the top of the view.
                _grid.FirstDisplayedScrollingRowIndex = r;
                return;
            }
        }

        MessageBox.Show("Ничего не найдено", "Поиск", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Copies the checked rows only, not the selection, one tab-separated line per row without the
    /// check-box column; the final line break is trimmed.
    /// </summary>
    private void CopyRow()
    {
        var rows = CheckedRows();
        if (rows.Count == 0)
        {
            return;
        }

        StringBuilder sb = new();
        foreach (var r in rows)
        {
            sb.AppendLine(string.Join("\t", r.Cells.Cast<DataGridViewCell>()
                                                  .Skip(1)
                                                  .Select(c => c.Value?.ToString() ?? "")));
        }

        Clipboard.SetText(sb.ToString().TrimEnd('\r', '\n'));
    }

    /// <summary>
    /// Copies the current cell's text; a null value becomes an empty string.
    /// </summary>
    private void CopyCell()
    {
        if (_grid.CurrentCell == null)
        {
            return;
        }

        Clipboard.SetText(_grid.CurrentCell.Value?.ToString() ?? "");
    }

    /// <summary>
    /// Copies a header line and every row, tab-separated, without the check-box column.
    /// </summary>
    private void CopyAll()
    {
        StringBuilder sb = new();
        var headers = _grid.Columns.Cast<DataGridViewColumn>().Skip(1).Select(c => c.HeaderText);
        sb.AppendLine(string.Join("\t", headers));
        foreach (DataGridViewRow r in _grid.Rows)
        {
            sb.AppendLine(string.Join("\t", r.Cells.Cast<DataGridViewCell>()
                                                  .Skip(1)
                                                  .Select(c => c.Value?.ToString() ?? "")));
        }

        Clipboard.SetText(sb.ToString());
    }

    /// <summary>
    /// Modal dialog showing the version of the running application.
    /// </summary>
    private void ShowAbout()
    {
        string version = System.Windows.Forms.Application.ProductVersion;
        var dialog = new Form
        {
            Text = "О программе",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 150),
            Icon = Icon
        };

        var lblName = new Label
        {
            Text = "FENVIVEX Filowa  версия " + version,
            Font = new Font(Font.FontFamily, 12, FontStyle.Bold),
            Location = new Point(16, 12),
            AutoSize = true
        };

        var lblDesc = new Label
        {
            Text = "Программа для отображения владельцев файлов, в том числе перемещаемых профилей RDS",
            Location = new Point(16, 50),
            Size = new Size(388, 40)
        };

        var lblAuthor = new Label
        {
            Text = "Разработчик: sampledev",
            Location = new Point(16, 96),
            AutoSize = true
        };

        var btnOk = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(328, 112),
            Size = new Size(75, 27)
        };

        dialog.Controls.AddRange([lblName, lblDesc, lblAuthor, btnOk]);
        dialog.AcceptButton = btnOk;
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Takes a snapshot of all grid rows as text and writes it as CSV or plain text depending on
    /// the chosen filter; FilterIndex is 1-based, so 1 is the CSV entry. The default file name
    /// carries the current date and time as yyyyMMdd_HHmmss.
    /// </summary>
    private void Export()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "CSV-файл (*.csv)|*.csv|Текстовый файл (*.txt)|*.txt",
            FileName = $"owners_{DateTime.Now:yyyyMMdd_HHmmss}"
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return;
        }

        var rows = new List<(string Name, string Open, string LastUsed, string Account, string Deleted, string Owner)>();
        for (int i = 0; i < _grid.Rows.Count; i++)
        {
            rows.Add((
                _grid.Rows[i].Cells[1].Value?.ToString() ?? "",
                _grid.Rows[i].Cells[2].Value?.ToString() ?? "",
                _grid.Rows[i].Cells[3].Value?.ToString() ?? "",
                _grid.Rows[i].Cells[4].Value?.ToString() ?? "",
                _grid.Rows[i].Cells[5].Value?.ToString() ?? "",
                _grid.Rows[i].Cells[6].Value?.ToString() ?? ""));
        }

        if (dialog.FilterIndex == 1)
        {
            WriteCsv(dialog.FileName, rows);
        }
        else
        {
            WriteText(dialog.FileName, rows, _txtFolder.Text);
        }

        MessageBox.Show($"Сохранено: {dialog.FileName}\nВсего записей: {rows.Count}", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Writes semicolon-separated fields with a header line, in UTF-8 with the byte order mark that
    /// Encoding.UTF8 writes; each field passes through Quote.
    /// </summary>
    private static void WriteCsv(string path, List<(string Name, string Open, string LastUsed, string Account, string Deleted, string Owner)> rows)
    {
        using var writer = new StreamWriter(path, false, Encoding.UTF8);
        writer.WriteLine("Имя;Открыт;Дата использования;Учётная запись;Удалена;Владелец (ACL)");
        foreach (var row in rows)
        {
            writer.WriteLine($"{Quote(row.Name)};{Quote(row.Open)};{Quote(row.LastUsed)};{Quote(row.Account)};{Quote(row.Deleted)};{Quote(row.Owner)}");
        }
    }

    /// <summary>
    /// Quotes a field only when it contains a semicolon or a quote, doubling inner quotes: a;b
    /// becomes "a;b", and say "hi" becomes "say ""hi""". Other values are written unchanged.
    /// </summary>
    private static string Quote(string value) => value.Contains(';') || value.Contains('"') ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// Writes tab-separated text preceded by the source folder and a blank line.
    /// </summary>
    private static void WriteText(string path, List<(string Name, string Open, string LastUsed, string Account, string Deleted, string Owner)> rows, string folder)
    {
        using var writer = new StreamWriter(path, false, Encoding.UTF8);
        writer.WriteLine("Папка: " + folder);
        writer.WriteLine();
        writer.WriteLine("Имя\tОткрыт\tДата использования\tУчётная запись\tУдалена\tВладелец (ACL)");
        foreach (var row in rows)
        {
            writer.WriteLine($"{row.Name}\t{row.Open}\t{row.LastUsed}\t{row.Account}\t{row.Deleted}\t{row.Owner}");
        }
    }

    /// <summary>
    /// Disposes the designer container if one was created, then the form and its controls through
    /// the base class.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Designer generated code

    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer? components;

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(900, 550);
        Text = "FENVIVEX Filowa";
    }

    #endregion
}
