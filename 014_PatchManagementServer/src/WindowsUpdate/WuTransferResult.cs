/*
 * Reports a transfer outcome with an optional error, HTTP status and retry delay, each null unless
 * set.
 */
namespace Patch.Management.Server.WindowsUpdate;

public sealed class WuTransferResult
{
    public WuTransferOutcome Outcome { get; init; }
    public string? Error { get; init; }
    public int? HttpStatus { get; init; }

    public TimeSpan? RetryAfter { get; init; } = null;
}
