using System.Diagnostics;

namespace FileOwnersApp;

/// <summary>
/// Simple file logger: next to the executable, file <c>log.txt</c> (appended),
/// unless another file is set via <see cref="SetFile"/>.
/// The format of each line is <c>yyyy-MM-dd HH:mm:ss.fff [LEVEL] message</c>.
/// Failures to write are ignored.
/// </summary>
internal static class Logger
{
    private static string? _fileOverride;

    public static void SetFile(string path) => _fileOverride = path;

    public static bool Enabled { get; set; } = true;

    private static readonly object Lock = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Debug(string message) => Write("DEBUG", message);

    /// <summary>
    /// Each call opens, appends and closes the file under one lock, so lines from pool threads and
    /// the UI thread do not interleave. While Enabled is false, nothing is written.
    /// </summary>
    private static void Write(string level, string message)
    {
        if (!Enabled) return;
        try
        {
            string file = _fileOverride ?? Path.Combine(AppContext.BaseDirectory, "log.txt");
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            lock (Lock) File.AppendAllText(file, line, System.Text.Encoding.UTF8);
        }
        catch { /* ignore log write failures */ }
    }
}
