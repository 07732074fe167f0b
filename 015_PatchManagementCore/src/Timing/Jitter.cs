namespace Patch.Management.Core.Timing;

/// <summary>Random spreads of waits, so that many callers do not act in the same instant.</summary>
public static class Jitter
{
    /// <summary>
    /// <paramref name="value"/> moved by up to ± <paramref name="fraction"/> of itself (0.1 = ±10 %),
    /// never below zero.
    /// </summary>
    public static TimeSpan Spread(TimeSpan value, double fraction, Random? random = null)
    {
        if (value <= TimeSpan.Zero || fraction <= 0) return value < TimeSpan.Zero ? TimeSpan.Zero : value;
        var factor = 1 + fraction * (2 * (random ?? Random.Shared).NextDouble() - 1);
        return TimeSpan.FromTicks(Math.Max(0, (long)(value.Ticks * factor)));
    }

    /// <summary>A wait taken evenly between <paramref name="min"/> and <paramref name="max"/>.</summary>
    public static TimeSpan Between(TimeSpan min, TimeSpan max)
    {
        if (max <= min) return min;
        return min + TimeSpan.FromTicks((long)(Random.Shared.NextDouble() * (max - min).Ticks));
    }
}
