using AzureDevOpsCockpit.Storage;

namespace AzureDevOpsCockpit.Diagnostics;

/// <summary>
/// Appends to the log file in the app folder and never to standard output, which carries the
/// MCP server's protocol.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message}: {exception}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.DefaultDirectory);
                File.AppendAllText(AppPaths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
            // Logging must never break the caller; the other program may hold the file a moment.
        }
    }
}
