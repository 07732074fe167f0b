namespace Patch.Management.Core.Timing;

/// <summary>
/// Counts consecutive failures against a <see cref="Backoff"/>: each <see cref="Fail"/> waits a step
/// longer, <see cref="Reset"/> starts over. Not thread-safe; callers lock around it.
/// </summary>
public sealed class BackoffCounter
{
    private readonly Backoff _backoff;
    private readonly Random? _random;
    private int _failures;

    public BackoffCounter(Backoff backoff, Random? random = null)
    {
        _backoff = backoff ?? throw new ArgumentNullException(nameof(backoff));
        _random = random;
    }

    /// <summary>
    /// Counts a failure and returns the wait before the next try. A wait the other side asked for
    /// (<paramref name="asked"/>, e.g. Retry-After) is kept when it is longer than the step's; the
    /// result stays within the backoff's Base and Cap.
    /// </summary>
    public TimeSpan Fail(TimeSpan? asked = null)
    {
        var wait = _backoff.Next(_failures, _random);
        if (_failures < int.MaxValue) _failures++;
        if (asked is { } a && a > wait) wait = a;
        return wait < _backoff.Base ? _backoff.Base : wait > _backoff.Cap ? _backoff.Cap : wait;
    }

    public void Reset() => _failures = 0;
}
