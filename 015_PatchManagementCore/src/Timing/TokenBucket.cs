namespace Patch.Management.Core.Timing;

/// <summary>
/// Paces a byte stream to a rate: tokens (bytes) fill at the rate, up to one second's worth, and
/// <see cref="TakeAsync"/> waits until the bytes it asks for are covered. A bucket without a rate
/// never waits.
/// </summary>
public sealed class TokenBucket
{
    private readonly TimeProvider _time;
    private readonly double _bytesPerSecond;
    private readonly object _gate = new();
    private double _tokens;
    private long _stamp;

    private TokenBucket(TimeProvider time, double bytesPerSecond)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _bytesPerSecond = bytesPerSecond;
        _tokens = bytesPerSecond;
        _stamp = time.GetTimestamp();
    }

    /// <summary>A bucket for <paramref name="kbps"/> kilobits a second; null or not positive is unlimited.</summary>
    public static TokenBucket ForKbps(TimeProvider time, int? kbps) =>
        new(time, kbps is > 0 ? kbps.Value * 1000d / 8d : 0d);

    /// <summary>True when the bucket does not limit.</summary>
    public bool Unlimited => _bytesPerSecond <= 0;

    /// <summary>
    /// Spends <paramref name="bytes"/>, waiting first as long as the rate needs. Larger amounts than
    /// the bucket holds run the bucket into debt, which later calls wait out.
    /// </summary>
    public async Task TakeAsync(long bytes, CancellationToken ct = default)
    {
        if (Unlimited || bytes <= 0) return;
        TimeSpan wait;
        lock (_gate)
        {
            var now = _time.GetTimestamp();
            _tokens = Math.Min(_bytesPerSecond, _tokens + _time.GetElapsedTime(_stamp, now).TotalSeconds * _bytesPerSecond);
            _stamp = now;
            _tokens -= bytes;
            wait = _tokens >= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(-_tokens / _bytesPerSecond);
        }
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, _time, ct).ConfigureAwait(false);
    }
}
