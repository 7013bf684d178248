/*
 * Checks the remote-desktop features: the connection test, finding and logging off sessions by
 * login, closing open files, and saving profiles. Tests write the Sandbox session table (server,
 * session id, station, user, state code per tab-separated line) or open-files table (id, user,
 * path). They then check the messages shown and which lines remain after logoff or close. State
 * codes follow the Windows connect-state values: 0 shows as active, 4 as disconnected.
 */
using Xunit;

namespace FileOwnersApp.Tests;

public class RdpTests
{
    [Fact]
    public void Connection_test_reports_a_sample_account_or_the_server_that_does_not_answer()
    {
        using var box = new Sandbox();
        File.WriteAllText(box.SessionsTable, "TS1\t2\tRDP-Tcp#1\tivanov\t0\n");

        // The lower-case server name finds the TS1 line, so server names compare without regard to
        // case.
        var (ok, message) = Rdp.TestConnection(Rdp.ParseServers("ts1"), "CORP\\admin", "secret");
        Assert.True(ok, message);
        Assert.Contains("ivanov", message);

        // the farm's only server answers with its listener alone, no user
        File.WriteAllText(box.SessionsTable, "TS1\t65536\tRDP-Tcp\t\t6\n");
        (ok, message) = Rdp.TestConnection(Rdp.ParseServers("ts9"), "CORP\\admin", "secret");
        Assert.False(ok);
        // The failure text says the connection was not established and names the server.
        Assert.StartsWith("Соединение не установлено", message);
        Assert.Contains("ts9", message);
    }

    [Fact]
    public void Sessions_of_a_domain_login_are_found_on_every_server_and_logged_off()
    {
        using var box = new Sandbox();
        File.WriteAllText(box.SessionsTable,
            "ts1\t2\tRDP-Tcp#1\tivanov\t0\n" +
            "ts1\t3\tRDP-Tcp#2\tpetrov\t0\n" +
            "TS2\t5\tRDP-Tcp#7\tIvanov\t4\n");

        // Only ts1 is passed, yet the TS2 session is found. The domain-prefixed login matches both
        // cases of the user name.
        var sessions = Rdp.FindSessions(new[] { "ts1" }, "CORP\\admin", "secret", new[] { "CORP\\ivanov" });
        // Ordinal sorting puts upper-case TS2 first.
        Assert.Equal(new[] { "TS2/5/Отключена", "ts1/2/Активна" },
            sessions.Select(s => $"{s.Server}/{s.Id}/{s.StateText}").OrderBy(s => s, StringComparer.Ordinal));

        // Logoff returns counts of sessions ended and failed.
        var (done, failed) = Rdp.LogoffSessions(sessions.Select(s => (s.Server, s.Id)), "CORP\\admin", "secret");
        Assert.Equal((2, 0), (done, failed));
        // Only the other user's line is left in the table.
        Assert.Equal(new[] { "ts1\t3\tRDP-Tcp#2\tpetrov\t0" }, File.ReadAllLines(box.SessionsTable));
    }

    [Fact]
    public void Saved_profile_connects_at_start_and_the_rows_accounts_are_logged_off()
    {
        using var box = new Sandbox("ivanov.vhdx", "petrov.vhdx");
        // LastProfile names the profile that is connected at start; the second profile is used
        // later.
        box.Settings("{ \"LastFolder\": \"FOLDER\", \"LastProfile\": \"farm\", " +
                     "\"Profiles\": [ { \"Name\": \"farm\", \"Server\": \"ts1\", \"Login\": \"CORP\\\\admin\" }, " +
                     "{ \"Name\": \"spare\", \"Server\": \"ts2\", \"Login\": \"CORP\\\\admin\" } ] }");
        File.WriteAllText(box.SessionsTable, "ts1\t2\tRDP-Tcp#1\tivanov\t0\nts1\t3\tRDP-Tcp#2\tpetrov\t0\n");
        var form = Ui.Show();

        // the start-up window reports the connection and closes itself after its countdown
        Ui.Pump(() => Application.OpenForms.Count == 2);
        Ui.Pump(() => Application.OpenForms.Count == 1);
        Assert.True(Ui.Field<Button>(form, "_btnRdpKick").Enabled);

        Ui.Tick(form, "ivanov.vhdx");
        // Yes confirms the listed sessions, then OK closes the result.
        using (var dialogs = new Dialogs(Dialogs.Press(DialogResult.Yes), Dialogs.Press(DialogResult.OK)))
        {
            Ui.Field<Button>(form, "_btnRdpKick").PerformClick();
            // Messages arrive after the click returns, so pumping waits for both.
            Ui.Pump(() => dialogs.Messages.Count == 2);
            Assert.Contains("ID 2: ts1/RDP-Tcp#1  (ivanov)  [Активна]", dialogs.Messages[0]);
            Assert.Equal("Завершено сессий: 1 из 1.", dialogs.Messages[1]);
        }

        Assert.Equal(new[] { "ts1\t3\tRDP-Tcp#2\tpetrov\t0" }, File.ReadAllLines(box.SessionsTable));

        // another profile picked in the settings is applied, and the settings open on it next time
        string shown = "";
        // The first settings dialog selects the second profile and confirms; the second records
        // which profile it opened on and cancels.
        using (new Dialogs(f => { f.Controls.OfType<ComboBox>().Single().SelectedIndex = 1; f.DialogResult = DialogResult.OK; },
                           f => { shown = f.Controls.OfType<ComboBox>().Single().Text; f.DialogResult = DialogResult.Cancel; }))
        {
            Ui.Field<Button>(form, "_btnRdpSettings").PerformClick();
            Ui.Field<Button>(form, "_btnRdpSettings").PerformClick();
        }

        // The applied profile's server is now the form's current server.
        Assert.Equal("ts2", Ui.Field<string>(form, "_rdpServer"));
        Assert.Equal("spare", shown);
    }

    [Fact]
    public void Open_row_is_matched_against_the_server_table_and_closed()
    {
        using var box = new Sandbox("open.vhdx", "other.vhdx");
        box.Settings("{ \"LastFolder\": \"FOLDER\" }");
        // The held stream makes the row show as open, and the table gives it id 7.
        using var held = new FileStream(box.PathOf("open.vhdx"), FileMode.Open, FileAccess.Read, FileShare.Read);
        File.WriteAllText(box.OpenFilesTable,
            $"7\tivanov\t{box.PathOf("open.vhdx")}\n" +
            $"8\tpetrov\t{box.PathOf("other.vhdx")}\n");
        var form = Ui.Show();
        Ui.Tick(form, "open.vhdx");

        using var dialogs = new Dialogs(Dialogs.Press(DialogResult.Yes), Dialogs.Press(DialogResult.OK));
        Ui.Field<Button>(form, "_btnClose").PerformClick();
        Ui.Pump(() => dialogs.Messages.Count == 2);

        // The confirmation shows the path with backslashes.
        Assert.Contains("ID 7: " + box.PathOf("open.vhdx").Replace('/', '\\') + "  (ivanov)", dialogs.Messages[0]);
        Assert.Equal("Закрыто: 1 из 1.", dialogs.Messages[1]);
        // Only the untouched entry remains after closing.
        Assert.Equal(new[] { "8\tpetrov\t" + box.PathOf("other.vhdx") }, File.ReadAllLines(box.OpenFilesTable));
    }

    [Fact]
    public void Profile_password_is_stored_protected_and_reads_back()
    {
        using var box = new Sandbox();
        var data = new RdpProfilesData { LastProfile = "farm" };
        // Passwords are stored already protected; Save does not protect them.
        data.Profiles.Add(new RdpProfile { Name = "farm", Server = "ts1", Login = "CORP\\admin", Password = RdpProfiles.Protect("secret") });
        RdpProfiles.Save(data);

        var stored = RdpProfiles.Load().Profiles.Single();
        Assert.Equal("secret", RdpProfiles.Unprotect(stored.Password));
        // The plain password appears nowhere in the settings file.
        Assert.DoesNotContain("secret", File.ReadAllText(box.SettingsFile));
    }
}
