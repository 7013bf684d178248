/*
 * Every public operation finds its target servers through DiscoverServers, which merges the
 * entered names with those WTSEnumerateServersW reports for the current domain. Sessions are read
 * per server through EnumerateSessions, which opens the server, lists its sessions and queries
 * each session's user name. The two passes differ per operation: TestConnection runs the second
 * pass only when the first found no named session, FindSessions always runs both and keeps the
 * first session seen per server and id, and LogoffSessions retries in the second pass only what
 * the first could not log off. A failure on one server is logged or collected and does not stop
 * the other servers.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FileOwnersApp;

/// <summary>
/// RDP session management via WtsApi32: enumerates sessions on terminal
/// servers (entered ones plus those found by WTSEnumerateServersW), finds
/// sessions of given users and logs them off. Each operation is tried both
/// under the entered login (LogonUser with new credentials) and as the
/// current user.
/// </summary>
internal static class Rdp
{
    /// <summary>
    /// One session as reported by EnumerateSessions. FindSessions fills in Server when a session
    /// matches, and Server together with Id identifies the session for LogoffSessions.
    /// </summary>
    public sealed class Session
    {
        public int Id;
        public string Name = "";
        public string User = "";
        public int State;
        /// <summary>
        /// Maps the WTS_CONNECTSTATE_CLASS values 0 to 8 to display text; 9 (initializing) and any
        /// other value fall to the default.
        /// </summary>
        public string StateText => State switch
        {
            0 => "Активна",
            1 => "Подключена",
            2 => "Запрос подключения",
            3 => "Тень",
            4 => "Отключена",
            5 => "Ожидание",
            6 => "Прослушивание",
            7 => "Сброшена",
            8 => "Завершена",
            _ => "Инициализация",
        };
        public string Server = "";
    }

    /// <summary>
    /// WTSUserName selects the user-name class of WTSQuerySessionInformationW.
    /// LOGON32_LOGON_NEW_CREDENTIALS makes LogonUser produce a token whose new credentials are used
    /// for outbound network connections, while local access stays with the caller's identity.
    /// </summary>
    private const int WTSUserName = 5;
    private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SERVER_INFOW
    {
        public IntPtr pServerName;
    }

    /// <summary>
    /// The layout must match the native WTS_SESSION_INFOW: session id, station name pointer, then
    /// state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTS_SESSION_INFOW
    {
        public int SessionId;
        public IntPtr pWinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr WTSOpenServer(string pServerName);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern void WTSCloseServer(IntPtr hServer);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(
        IntPtr hServer, int Reserved, int Version,
        out IntPtr ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(
        IntPtr hServer, int SessionId, int WTSInfoClass,
        out IntPtr ppBuffer, out int pBytesReturned);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(IntPtr hServer, int SessionId, bool bWait);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr pMemory);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(
        string lpszUsername, string? lpszDomain, string lpszPassword,
        int dwLogonType, int dwLogonProvider, out IntPtr phToken);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateServersW(
        string pDomainName, int Reserved, int Version,
        out IntPtr ppServerInfo, out int pCount);

    /// <summary>Parses a comma-, semicolon- or space-separated list of terminal servers.</summary>
    public static List<string> ParseServers(string servers) =>
        servers.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
               .Select(s => s.Trim())
               .Where(s => !string.IsNullOrWhiteSpace(s))
               .ToList();

    /// <summary>
    /// Checks access to the servers and reports a result.
    /// </summary>
    public static (bool Ok, string Message) TestConnection(
        IEnumerable<string> entered, string login, string password)
    {
        // The first server found with a named session, written as server (user); whether it is set
        // decides success.
        string? sample = null;
        var errors = new List<string>();
        Logger.Info($"Rdp.TestConnection: entered=[{string.Join("; ", entered)}] login='{login}'");
        Exception? failure = null;
        // Both passes share this scan, which keeps sample from the first success and records
        // servers that throw in errors.
        Action scan = () =>
            {
                foreach (string server in DiscoverServers(entered))
                {
                    try
                    {
                        Logger.Debug($"Rdp.TestConnection: enumerating server='{server}'");
                        var sessions = EnumerateSessions(server);
                        Logger.Debug($"Rdp.TestConnection: server='{server}' sessions={sessions.Count}");
                        if (sample is null)
                            foreach (var s in sessions)
                                if (!string.IsNullOrEmpty(s.User)) { sample = $"{server} ({s.User})"; break; }
                    }
                    catch (Exception ex) { errors.Add($"{server}: {ex.Message}"); }
                }
            };
        // Pass 1 – impersonating the login.
        try
        {
            ExecuteImpersonated(login, password, scan);
        }
        catch (Exception ex)
        {
            Logger.Error($"Rdp.TestConnection: overall exception: {ex.Message}");
            failure = ex;
        }

        // Pass 2 – as the current user.
        if (sample is null)
        {
            // Errors from the impersonated pass are discarded, so the message reports the
            // current-user pass.
            errors.Clear();
            scan();
        }
        Logger.Info($"Rdp.TestConnection: result ok={sample is not null}, errors=[{string.Join("; ", errors)}], sample='{sample}'");

        // The failure text prefers server errors, then the logon failure from pass 1, then a
        // generic message that no server answered.
        if (sample is null)
            return (false, "Соединение не установлено: " +
                (errors.Count > 0 ? string.Join("; ", errors) : failure?.Message ?? "ни один сервер не отвечает"));

        return (true, $"Соединение установлено. Учётная запись для примера: {sample}");
    }

    /// <summary>
    /// Finds sessions of the specified users on the terminal servers.
    /// </summary>
    public static List<Session> FindSessions(
        IEnumerable<string> entered, string login, string password,
        IEnumerable<string> targetLogins)
    {
        // Targets are normalized (domain and UPN suffix removed, lower case) so they compare with
        // session user names normalized the same way; DOMAIN\User and user@corp both become user.
        var targets = new List<string>();
        foreach (string l in targetLogins)
        {
            string n = Normalize(l);
            if (n.Length > 0) targets.Add(n);
        }
        Logger.Info($"Rdp.FindSessions: entered=[{string.Join("; ", entered)}] targets=[{string.Join(", ", targets)}]");

        // Keyed by the lower-cased server and the session id, so a session seen in both passes is
        // kept once and several sessions of the same user stay apart.
        var result = new Dictionary<(string Server, int Id), Session>();

        // Pass 1 – impersonating the login.
        // Pass 2 – as the current user.
        void Scan(bool impersonated)
        {
            Action action = () =>
            {
                foreach (string server in DiscoverServers(entered))
                {
                    List<Session> sessions;
                    try { sessions = EnumerateSessions(server); }
                    catch (Exception ex)
                    {
                        Logger.Debug($"Rdp.FindSessions: server='{server}' enumeration failed: {ex.Message}");
                        continue;
                    }
                    foreach (var s in sessions)
                    {
                        Logger.Debug($"Rdp.FindSessions: pass={(impersonated ? "imp" : "current")} server={server} session id={s.Id} name={s.Name} user='{s.User}' state={s.State}");
                        // Sessions without a user name, for example listener sessions, cannot
                        // match.
                        if (string.IsNullOrEmpty(s.User)) continue;
                        if (!targets.Contains(Normalize(s.User))) continue;
                        s.Server = server;
                        Logger.Debug($"Rdp.FindSessions: MATCH server={server} id={s.Id} name={s.Name} user={s.User} state={s.State}");
                        // same user may have more than one session – key by server+id
                        if (!result.ContainsKey((server.ToLowerInvariant(), s.Id))) result.Add((server.ToLowerInvariant(), s.Id), s);
                    }
                }
            };
            // A failing pass, including a failed logon, is logged, and the other pass still runs.
            try
            {
                if (impersonated) ExecuteImpersonated(login, password, action);
                else action();
            }
            catch (Exception ex)
            {
                Logger.Debug($"Rdp.FindSessions: pass impersonated={impersonated} failed: {ex.Message}");
            }
        }

        // Both passes always run, so sessions visible under only one of the two identities are
        // still returned.
        Scan(true);
        Scan(false);
        Logger.Info($"Rdp.FindSessions: returned {result.Count} sessions");
        return result.Values.ToList();
    }

    private static List<string> DiscoverServers(IEnumerable<string> entered)
    {
        // A case-insensitive set, so a server entered twice, or entered and also discovered, is
        // scanned once.
        var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Re-parses the entered list because each element may itself contain several names.
        foreach (string s in ParseServers(string.Join(";", entered)))
            list.Add(s);

        try
        {
            // A null domain asks for the terminal servers of the current domain; on failure or an
            // empty answer, the entered list is used as it is.
            if (WTSEnumerateServersW(null!, 0, 1, out IntPtr pServerInfo, out int count)
                && pServerInfo != IntPtr.Zero)
            {
                try
                {
                    var size = Marshal.SizeOf<WTS_SERVER_INFOW>();
                    var ptr = pServerInfo;
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<WTS_SERVER_INFOW>(ptr);
                        string? name = Marshal.PtrToStringUni(info.pServerName);
                        if (!string.IsNullOrWhiteSpace(name)) list.Add(name);
                        ptr = IntPtr.Add(ptr, size);
                    }
                }
                finally { WTSFreeMemory(pServerInfo); }
            }
            else
            {
                Logger.Debug("Rdp.DiscoverServers: WTSEnumerateServersW failed or empty; using entered list only");
            }
        }
        catch (Exception ex) { Logger.Debug($"Rdp.DiscoverServers: WTSEnumerateServersW exception: {ex.Message}"); }

        Logger.Debug($"Rdp.DiscoverServers: serving [{string.Join(", ", list)}]");
        return list.ToList();
    }

    /// <summary>
    /// Logs off the specified sessions. Sessions from <paramref name="targets"/>
    /// are grouped by server, logoff is performed via WtsApi32.
    /// Returns the number of successfully logged off sessions and how many failed to log off.
    /// </summary>
    public static (int Ok, int Failed) LogoffSessions(
        IEnumerable<(string Server, int Id)> targets, string login, string password)
    {
        // ok counts successful logoffs across both passes, remaining holds the targets still
        // pending, and done holds the lower-cased server and id of each session already logged
        // off.
        int ok = 0;
        var remaining = targets.ToList();
        var done = new HashSet<(string, int)>();

        void DoOnce(bool impersonated)
        {
            if (remaining.Count == 0) return;
            Action action = () =>
            {
                // Groups the pending targets by server and copies the groups with ToList, so
                // entries can be removed from remaining inside the loop.
                foreach (var g in remaining.GroupBy(t => t.Server, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    Logger.Debug($"Rdp.LogoffSessions: opening server='{g.Key}'");
                    IntPtr handle = WTSOpenServer(g.Key);
                    if (handle == IntPtr.Zero)
                    {
                        Logger.Error($"Rdp.LogoffSessions: WTSOpenServer failed for '{g.Key}'");
                        continue;
                    }
                    try
                    {
                        foreach (var t in g.ToList())
                        {
                            if (done.Contains((t.Server.ToLowerInvariant(), t.Id))) continue;
                            // With bWait false the call returns without waiting for the logoff to
                            // complete.
                            bool res = WTSLogoffSession(handle, t.Id, false);
                            Logger.Debug($"Rdp.LogoffSessions: logoff server='{g.Key}' id={t.Id} -> {(res ? "OK" : "FAIL")}");
                            if (res)
                            {
                                ok++;
                                done.Add((t.Server.ToLowerInvariant(), t.Id));
                                remaining.Remove(t);
                            }
                        }
                    }
                    finally { WTSCloseServer(handle); }
                }
            };
            if (impersonated) ExecuteImpersonated(login, password, action);
            else action();
        }

        // Pass 1 runs under the entered login and pass 2 as the current user for whatever is left.
        // Example: with three targets, if two are logged off in pass 1 and the third fails again
        // in pass 2, the result is (2, 1). Targets on a server that cannot be opened stay in
        // remaining and count as failed.
        try { DoOnce(true); } catch (Exception ex) { Logger.Error($"Rdp.LogoffSessions: pass impersonated=True failed: {ex.Message}"); }
        try { DoOnce(false); } catch (Exception ex) { Logger.Error($"Rdp.LogoffSessions: pass impersonated=False failed: {ex.Message}"); }
        Logger.Info($"Rdp.LogoffSessions: ok={ok}, remaining={remaining.Count}");
        return (ok, remaining.Count);
    }

    private static string Normalize(string name)
    {
        string n = name.Trim();
        int i = n.LastIndexOf('\\');
        if (i >= 0) n = n[(i + 1)..];
        i = n.IndexOf('@');
        if (i > 0) n = n[..i];
        return n.ToLowerInvariant();
    }

    // --- WtsApi32 ---

    private static List<Session> EnumerateSessions(string server)
    {
        var list = new List<Session>();
        // Throws Win32Exception with the last error when the server cannot be opened or its
        // sessions cannot be listed; the handle and the session buffer are released in finally
        // blocks.
        IntPtr h = WTSOpenServer(server ?? "");
        if (h == IntPtr.Zero)
        {
            int err = Marshal.GetLastWin32Error();
            Logger.Error($"Rdp.EnumerateSessions: WTSOpenServer('{server}') failed err={err}");
            throw new Win32Exception(err, "Не удалось открыть сервер");
        }
        try
        {
            if (!WTSEnumerateSessionsW(h, 0, 1, out IntPtr pSessionInfo, out int count))
            {
                int err = Marshal.GetLastWin32Error();
                Logger.Error($"Rdp.EnumerateSessions: server='{server}' WTSEnumerateSessionsW failed err={err}");
                throw new Win32Exception(err, "Не удалось получить список сессий");
            }
            try
            {
                int size = Marshal.SizeOf<WTS_SESSION_INFOW>();
                IntPtr ptr = pSessionInfo;
                for (int i = 0; i < count; i++)
                {
                    var info = Marshal.PtrToStructure<WTS_SESSION_INFOW>(ptr);
                    var s = new Session
                    {
                        Id = info.SessionId,
                        Name = Marshal.PtrToStringUni(info.pWinStationName) ?? "",
                        User = QueryUserName(h, info.SessionId),
                        State = info.State,
                    };
                    list.Add(s);
                    ptr = IntPtr.Add(ptr, size);
                }
            }
            finally { WTSFreeMemory(pSessionInfo); }
        }
        finally { WTSCloseServer(h); }
        Logger.Debug($"Rdp.EnumerateSessions: server='{server}' returned {list.Count} sessions");
        return list;
    }

    /// <summary>
    /// Returns the user name of a session, or an empty string when the query fails or returns no
    /// buffer; the buffer is freed with WTSFreeMemory.
    /// </summary>
    private static string QueryUserName(IntPtr hServer, int sessionId)
    {
        if (!WTSQuerySessionInformationW(hServer, sessionId, WTSUserName, out IntPtr buf, out _)
            || buf == IntPtr.Zero)
            return "";
        try { return Marshal.PtrToStringUni(buf) ?? ""; }
        finally { WTSFreeMemory(buf); }
    }

    private static void ExecuteImpersonated(string login, string password, Action action)
    {
        if (string.IsNullOrWhiteSpace(login))
        {
            action();
            return;
        }

        string user = login;
        string? domain = null;
        if (login.Contains('\\'))
        {
            var parts = login.Split(new[] { '\\' }, 2);
            domain = parts[0];
            user = parts[1];
        }
        else if (login.Contains('@'))
        {
            domain = null;
        }
        else
        {
            domain = Environment.MachineName;
        }

        if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, 0, out IntPtr token))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Неверный логин или пароль");

        using var handle = new SafeAccessTokenHandle(token);
        System.Security.Principal.WindowsIdentity.RunImpersonated(handle, action);
    }
}
