using Patch.Management.Core.Timing;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>The WU jobs' clock: now, and the day and offset on the policy's clock (<see cref="WuCachePolicy"/>).</summary>
public sealed class WuClock(TimeProvider time)
{
    public DateTimeOffset UtcNow => time.GetUtcNow();

    /// <summary>utc: none; override: the policy's minutes; otherwise the server's own zone.</summary>
    public TimeSpan UtcOffset(WuCachePolicy cache, DateTimeOffset now) => cache.UtcOffsetSource switch
    {
        "utc" => TimeSpan.Zero,
        "override" => TimeSpan.FromMinutes(cache.UtcOffsetMin ?? 0),
        _ => time.LocalTimeZone.GetUtcOffset(now),
    };

    public DateOnly Day(WuCachePolicy cache, DateTimeOffset now) =>
        DateOnly.FromDateTime(TransferWindow.Day(now, UtcOffset(cache, now)));
}
