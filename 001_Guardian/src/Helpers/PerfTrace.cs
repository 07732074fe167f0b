using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Guardian.Helpers;

/// <summary>
/// Startup timing, in milliseconds since the console process began. Off unless
/// <c>GUARDIAN_PERF_LOG</c> names a file.
/// </summary>
public static class PerfTrace
{
    /// <summary>
    /// The variable is read once, at type initialisation. Setting it later has no effect.
    /// </summary>
    private static readonly string? Path = Environment.GetEnvironmentVariable("GUARDIAN_PERF_LOG");
    private static readonly object Gate = new();
    /// <summary>
    /// This must stay below Path, because ReadStartOffset reads Path while the static fields are
    /// being initialised in order.
    /// </summary>
    private static readonly double StartOffsetMs = ReadStartOffset();
    /// <summary>
    /// The stopwatch starts right after the offset is measured, so Now is the offset plus the
    /// stopwatch count.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    public static bool Enabled { get; } = !string.IsNullOrWhiteSpace(Path);

    /// <summary>
    /// Milliseconds since the console process was created &#8212; the same clock
    /// <see cref="Mark"/> writes, for the spans that can only be measured between two events.
    /// </summary>
    public static double Now => StartOffsetMs + Clock.Elapsed.TotalMilliseconds;

    public static void Mark(string evt, string detail = "")
    {
        if (!Enabled)
            return;

        var line = new StringBuilder(64)
            .Append(Now.ToString("0.0", CultureInfo.InvariantCulture)).Append('\t')
            .Append(evt).Append('\t').Append(detail).Append('\n')
            .ToString();

        // A failed write is dropped, so tracing never breaks the code it times.
        try
        {
            // The lock keeps appends from different threads in this process from interleaving.
            lock (Gate)
                File.AppendAllText(Path!, line, Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// How long the process had already been running when the stopwatch started. The process
    /// start is measured against the wall clock once, and the stopwatch (monotonic where the wall
    /// clock can be stepped) does the counting afterwards.
    /// </summary>
    private static double ReadStartOffset()
    {
        if (string.IsNullOrWhiteSpace(Path))
            return 0;

        try
        {
            using var process = Process.GetCurrentProcess();
            return (DateTime.Now - process.StartTime).TotalMilliseconds;
        }
        catch (InvalidOperationException)
        {
            // Without a readable start time, marks count from the stopwatch start instead.
            return 0;
        }
    }
}
