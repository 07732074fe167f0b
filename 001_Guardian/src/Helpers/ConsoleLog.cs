using System.Globalization;

namespace Guardian.Helpers;

/// <summary>
/// The console's own log: one line per event in %LOCALAPPDATA%\Guardian\console.log. Writing never
/// fails the caller.
/// </summary>
public static class ConsoleLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Guardian", "console.log");

    public static void Info(string message) => Write("INF", message);

    public static void Error(string message, Exception? exception = null) =>
        Write("ERR", exception is null ? message : message + Environment.NewLine + exception);

    private static void Write(string level, string message)
    {
        var line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss,fff", CultureInfo.InvariantCulture) + " " + level + " " + message;
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>Logs an action a page gave up on, naming the page.</summary>
public static class Log
{
    public static void Reject(object sender, string message, Exception exception) =>
        ConsoleLog.Error($"{sender.GetType().Name}: {message}", exception);
}
