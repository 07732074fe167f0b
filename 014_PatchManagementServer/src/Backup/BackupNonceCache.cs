using Patch.Management.Core.Auth;

namespace Patch.Management.Server.Backup;

public enum BackupNonceResult
{
    Added,
    Replay,
    Full
}

/// <summary>The backup routes' replay cache: a nonce is spent once per bucket within its lifetime. The
/// pre-auth routes spend in the bucket of the LAN key, the device routes in the device's own bucket, so
/// one device cannot fill the cache for the others.</summary>
public sealed class BackupNonceCache
{
    internal const int BucketCapacity = 20_000;

    private readonly Dictionary<string, Dictionary<string, DateTimeOffset>> _buckets = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public static string PreAuthBucket(string kid) => "pre:" + kid;

    public static string DeviceBucket(string deviceId) => "dev:" + deviceId;

    /// <summary>Spends <paramref name="nonce"/> in <paramref name="bucket"/>: a live one is a replay; a bucket
    /// still full of live nonces after its expired ones are dropped refuses rather than forgets.</summary>
    public BackupNonceResult TryAdd(string bucket, string nonce, DateTimeOffset now)
    {
        lock (_gate)
        {
            if (!_buckets.TryGetValue(bucket, out var seen))
                _buckets[bucket] = seen = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            if (seen.TryGetValue(nonce, out var until) && until > now)
                return BackupNonceResult.Replay;
            if (seen.Count >= BucketCapacity)
            {
                foreach (var expired in seen.Where(e => e.Value <= now).Select(e => e.Key).ToList())
                    seen.Remove(expired);
                if (seen.Count >= BucketCapacity)
                    return BackupNonceResult.Full;
            }
            seen[nonce] = now + PmAuthConstants.NonceLifetime;
            return BackupNonceResult.Added;
        }
    }
}
