namespace Guardian.Core.Helpers.WindowsServiceHelper;

/// <summary>Line prefixes and pauses for the service maintenance console output.</summary>
public static class ConsoleHelper
{
    public const string layoutHeading = "=> ";
    public const string layoutBody = "   ";
    public const string layoutNote = "   * ";

    /// <summary>
    /// Gives the reader time to follow the output. Output redirected to a file or pipe is not
    /// waited for unless <paramref name="evenWhenRedirected"/> is set. Returns whether it paused.
    /// </summary>
    public static bool ConsoleOutputPauser(int milliseconds, bool evenWhenRedirected = false)
    {
        if (milliseconds <= 0 || (Console.IsOutputRedirected && !evenWhenRedirected)) return false;
        Thread.Sleep(milliseconds);
        return true;
    }

    /// <summary><paramref name="text"/> repeated <paramref name="count"/> times, to indent a line.</summary>
    public static string TextIndenter(int count, string text)
        => count <= 0 || string.IsNullOrEmpty(text) ? string.Empty : string.Concat(Enumerable.Repeat(text, count));
}
