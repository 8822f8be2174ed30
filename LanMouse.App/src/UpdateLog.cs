using Velopack.Logging;

namespace LanMouse.App;

/// <summary>
/// The installer and update log (update.log in the data folder), written by the install hooks,
/// the updater and Velopack itself. Each line is appended and the file closed again, so nothing
/// holds the data folder open; while Closed nothing is written and the folder is not created.
/// </summary>
internal sealed class UpdateLog(string directory, long maxBytes) : IVelopackLogger
{
    // Several logs (hooks, updater) may write the same file from different threads.
    private static readonly object Gate = new();

    public string FilePath { get; } = Path.Combine(Path.GetFullPath(directory), "update.log");

    public bool Closed { get; set; }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message, Exception? exception = null) => Write("WARN", message, exception);

    // Velopack's trace and debug chatter would push the useful lines out of the size limit.
    public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
    {
        if (logLevel >= VelopackLogLevel.Information)
            Write(logLevel >= VelopackLogLevel.Warning ? "WARN" : "INFO", "Velopack: " + message, exception);
    }

    private void Write(string level, string message, Exception? exception)
    {
        string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {message}"
            + (exception is null ? "" : $" | {exception.GetType().Name}: {exception.Message}") + Environment.NewLine;
        lock (Gate)
        {
            if (Closed) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Past the limit the current file becomes update.log.old, so at most two
                // limits' worth of log is kept.
                var info = new FileInfo(FilePath);
                if (info.Exists && info.Length + line.Length > maxBytes) File.Move(FilePath, FilePath + ".old", true);
                File.AppendAllText(FilePath, line);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A log that cannot be written must never stop an install, uninstall or update.
            }
        }
    }
}
