namespace Patch.Management.Core.Helpers;

/// <summary>How a helper program's run ended, with the end of what it wrote.</summary>
public sealed class ProcessOutcome
{
    /// <summary>The program did not start; nothing else is known.</summary>
    public bool StartFailed { get; init; }
    /// <summary>The program ran past its time and was ended.</summary>
    public bool TimedOut { get; init; }
    /// <summary>The exit code; 0 when the program did not start or was ended.</summary>
    public int ExitCode { get; init; }
    /// <summary>The last part of standard output.</summary>
    public string? StdoutTail { get; init; }
    /// <summary>Output was cut to the tail, or not all of it could be read.</summary>
    public bool OutputIncomplete { get; init; }
}
