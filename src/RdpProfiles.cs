/*
 * Stores the RDP profiles, the last profile name, the last folder and the logging flag as one JSON
 * file in the user's roaming application data. Load returns default settings when the file is
 * missing or unreadable, and callers follow load, modify, save, so each Save rewrites the whole
 * file. Passwords are kept as Base64 DPAPI blobs bound to the current user through Protect and
 * Unprotect.
 */
using System.Security.Cryptography;
using System.Text;

namespace FileOwnersApp;

internal sealed class RdpProfile
{
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    public string Login { get; set; } = "";
    public string Password { get; set; } = "";
}

/// <summary>
/// Defaults apply to a missing file and to properties absent from the JSON; logging starts enabled.
/// </summary>
internal sealed class RdpProfilesData
{
    public string LastProfile { get; set; } = "";
    public List<RdpProfile> Profiles { get; set; } = new();
    public string LastFolder { get; set; } = "";
    public bool LogEnabled { get; set; } = true;
}

internal static class RdpProfiles
{
    /// <summary>
    /// The directory is created on save if it does not exist.
    /// </summary>
    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FENVIVEX Filowa", "rdp_profiles.json");

    /// <summary>Password is stored encrypted via DPAPI (bound to the user).</summary>
    public static string Protect(string password)
    {
        // An empty password is stored as an empty string, and Unprotect turns that back into an
        // empty string.
        if (string.IsNullOrEmpty(password)) return "";
        byte[] bytes = Encoding.UTF8.GetBytes(password);
        return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
    }

    public static string Unprotect(string stored)
    {
        // A value that is not valid Base64 or cannot be decrypted for the current user yields an
        // empty password.
        if (string.IsNullOrEmpty(stored)) return "";
        try
        {
            byte[] decrypted = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch { return ""; }
    }

    public static RdpProfilesData Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new RdpProfilesData();
            // Unreadable JSON, or JSON that deserializes to null, also yields default settings.
            return System.Text.Json.JsonSerializer.Deserialize<RdpProfilesData>(File.ReadAllText(FilePath)) ?? new RdpProfilesData();
        }
        catch { return new RdpProfilesData(); }
    }

    public static void Save(RdpProfilesData data)
    {
        try
        {
            // Write failures are ignored, so the settings file keeps its previous content.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* ignore persistence failures */ }
    }
}
