/*
 * Holds the outcome of a WU cloud call, set only at initialization: a status plus an optional
 * body, HTTP status, retry timing, server date and reason.
 */
namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Result of a WU cloud call.</summary>
public sealed class WuApiResult
{
    public WuApiStatus Status { get; init; }
    public string? Body { get; init; }
    public int? HttpStatus { get; init; }
    public TimeSpan? RetryAfter { get; init; }

    public DateTimeOffset? RetryAt { get; init; }

    public DateTimeOffset? ServerDate { get; init; }

    public string? Reason { get; init; }
}
