namespace Patch.Management.Core.Timing;

/// <summary>
/// An exponential backoff: step <c>n</c> may wait up to <see cref="Base"/> doubled <c>n</c> times,
/// never more than <see cref="Cap"/>.
/// </summary>
public sealed class Backoff
{
    public Backoff(TimeSpan @base, TimeSpan max)
    {
        if (@base <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(@base));
        if (max < @base) throw new ArgumentOutOfRangeException(nameof(max));
        Base = @base;
        Cap = max;
    }

    /// <summary>The wait of the first step.</summary>
    public TimeSpan Base { get; }

    /// <summary>The longest wait of any step.</summary>
    public TimeSpan Cap { get; }

    /// <summary>The longest wait of step <paramref name="step"/> (0 = the first): Base·2^step, at most Cap.</summary>
    public TimeSpan Ceiling(int step)
    {
        if (step <= 0) return Base;
        // Doubling past Cap stops early, so a large step neither overflows nor loops long.
        var ticks = Base.Ticks;
        for (var i = 0; i < step && ticks < Cap.Ticks; i++)
            ticks *= 2;
        return TimeSpan.FromTicks(Math.Min(ticks, Cap.Ticks));
    }

    /// <summary>
    /// A spread wait for step <paramref name="step"/>: between half the ceiling and the ceiling, never
    /// below Base, so callers that fail together do not come back together.
    /// </summary>
    public TimeSpan Next(int step, Random? random)
    {
        var ceiling = Ceiling(step);
        var half = ceiling.Ticks / 2;
        var ticks = half + (long)((random ?? Random.Shared).NextDouble() * (ceiling.Ticks - half));
        return TimeSpan.FromTicks(Math.Clamp(ticks, Base.Ticks, Cap.Ticks));
    }
}
