namespace Patch.Management.Server.WindowsUpdate;

/// <summary>How one transfer of a WU content file ended.</summary>
public enum WuTransferOutcome
{
    /// <summary>The file is whole.</summary>
    Completed,
    /// <summary>Stopped before the end (window, allowance, deadline); the bytes so far are kept for a resume.</summary>
    Stopped,
    /// <summary>No answer, a timeout or a 5xx; <see cref="WuTransferResult.RetryAfter"/> may say when to come back.</summary>
    TransientError,
    /// <summary>The source refused the file.</summary>
    Refused,
}
