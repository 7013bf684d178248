/*
 * Wraps the NetApi functions that list the files opened on this machine by network clients and
 * close such an open file by id. GetOpenFiles reads level-3 entries (id, path, user) into managed
 * tuples and frees the native buffer, and CloseFile takes an id from that list.
 */
using System.Runtime.InteropServices;

namespace FileOwnersApp;

internal static class OpenFiles
{
    /// <summary>
    /// Field order and types mirror the native FILE_INFO_3 so PtrToStructure can read it. The two
    /// pointers reference strings inside the buffer and are copied before the buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FILE_INFO_3
    {
        public uint fi3_id;
        public uint fi3_permissions;
        public uint fi3_num_locks;
        public IntPtr fi3_pathname;
        public IntPtr fi3_username;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetFileEnum(
        string? servername, string? basepath, string? username,
        int level, out IntPtr bufptr, int prefmaxlen,
        out int entriesread, out int totalentries, ref int resume);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetFileClose(string? servername, int fileid);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);

    internal static List<(int Id, string Path, string User)> GetOpenFiles()
    {
        var result = new List<(int, string, string)>();
        int resume = 0;
        // Null server, base path and user ask for all open files on the local machine. A maximum
        // length of -1 lets the function allocate one buffer for all entries, so the resume handle
        // is not followed up.
        int rc = NetFileEnum(null, null, null, 3, out IntPtr buf, -1,
            out int entriesRead, out int totalEntries, ref resume);
        Logger.Debug($"GetOpenFiles: NetFileEnum rc={rc}, entries={entriesRead}, total={totalEntries}");

        // On failure or when there are no entries, an empty list is returned.
        if (rc != 0 || entriesRead == 0)
        {
            if (rc != 0)
                Logger.Error($"GetOpenFiles: NetFileEnum failed rc={rc} (resume={resume}), entries={entriesRead}");
            else
                Logger.Debug("GetOpenFiles: no open-by-network files (entries=0)");
            return result;
        }

        try
        {
            var ptr = buf;
            for (int i = 0; i < entriesRead; i++)
            {
                var f = Marshal.PtrToStructure<FILE_INFO_3>(ptr);
                int id = (int)f.fi3_id;
                string path = Marshal.PtrToStringUni(f.fi3_pathname) ?? "";
                string user = Marshal.PtrToStringUni(f.fi3_username) ?? "";
                result.Add((id, path, user));
                Logger.Debug($"GetOpenFiles: [{i}] id={id} user='{user}' path='{path}'");
                // Advances by the managed size of the struct to reach the next array element.
                ptr = IntPtr.Add(ptr, Marshal.SizeOf<FILE_INFO_3>());
            }
        }
        finally
        {
            NetApiBufferFree(buf);
        }
        Logger.Debug($"GetOpenFiles: returned {result.Count} entries");
        return result;
    }

    /// <summary>
    /// NetFileClose returns 0 on success.
    /// </summary>
    internal static bool CloseFile(int id) =>
        NetFileClose(null, id) == 0;
}
