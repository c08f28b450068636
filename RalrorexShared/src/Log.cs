using System.Text;

namespace Ralrorex.Shared;

/// <summary>
/// The app's log: timestamped lines appended to one file a day in the logs folder. Safe to call
/// from any thread, and it never throws: a line that cannot be written is dropped.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>The file being written, or null before <see cref="Initialize"/>.</summary>
    public static string? FilePath { get; private set; }

    /// <summary>Points the log at <paramref name="logsDir"/>; calling it again for the same folder changes nothing.</summary>
    public static void Initialize(string logsDir)
    {
        try
        {
            Directory.CreateDirectory(logsDir);
            lock (Gate) FilePath = Path.Combine(logsDir, $"ralrorex-{DateTime.Now:yyyy-MM-dd}.log");
        }
        catch { }
    }

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    static void Write(string level, string message, Exception? ex)
    {
        try
        {
            var line = new StringBuilder()
                .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(' ')
                .Append(level).Append(" [").Append(Environment.CurrentManagedThreadId).Append("] ")
                .Append(message);
            if (ex is not null) line.AppendLine().Append(ex);
            line.AppendLine();
            lock (Gate)
            {
                if (FilePath is null) return;
                File.AppendAllText(FilePath, line.ToString());
            }
        }
        catch { }
    }
}
