using Patch.Management.Core.Auth;

namespace Patch.Management.Server.Auth;

/// <summary>Replay cache: a (kid, nonce) seen once inside the clock window is refused as a
/// replay. A cached nonce can only be evicted after its lifetime has passed, and by then the
/// signature has a stale timestamp and would fail the clock check anyway, so the order of checks cannot
/// turn an eviction into acceptance.</summary>
public sealed class LanNonceCache
{
	internal const int DefaultCapacity = 200_000;

	private readonly int _capacity;
	private readonly Dictionary<string, DateTimeOffset> _expiry = new(StringComparer.Ordinal);
	private readonly Queue<(string Key, DateTimeOffset Until)> _order = new();
	private readonly object _gate = new();

	public LanNonceCache() : this(DefaultCapacity)
	{
	}

	internal LanNonceCache(int capacity)
	{
		_capacity = capacity;
	}

	/// <summary>Adds the nonce. False when it is already cached (a replay) or the cache is full, in which case
	/// the request is refused rather than the oldest entry evicted, an accepted replay is the worse error.</summary>
	public bool TryAdd(string kid, string nonce, DateTimeOffset now)
	{
		var key = kid + ":" + nonce;
		lock (_gate)
		{
			while (_order.Count > 0 && _order.Peek().Until <= now)
			{
				var (expiredKey, until) = _order.Dequeue();
				// An older queue entry can outlive a re-add of the same key after expiry, so only
				// remove the entry when its expiry still matches; otherwise the fresh nonce would
				// be dropped early.
				if (_expiry.TryGetValue(expiredKey, out var current) && current == until)
					_expiry.Remove(expiredKey);
			}

			if (_expiry.TryGetValue(key, out var live) && live > now)
				return false;
			// Capacity is checked after the purge, so expired entries never count against it and
			// only nonces still live can fill the cache.
			if (_expiry.Count >= _capacity)
				return false;

			var expiresAt = now + PmAuthConstants.NonceLifetime;
			_expiry[key] = expiresAt;
			_order.Enqueue((key, expiresAt));
			return true;
		}
	}
}
