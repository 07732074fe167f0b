namespace Patch.Management.Client.Processors;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

// The memory the discovery check keeps between sweeps: which addresses are answering, the guardian's recheck schedule, the last host lookup and what has
// already been reported. Serialised under _gate.
public sealed class ServerDiscoveryState
{
	public static readonly TimeSpan SwitchAfter = TimeSpan.FromMinutes(15);
	public static readonly TimeSpan GuardianRecheck = TimeSpan.FromHours(1);
	public static readonly TimeSpan GuardianRecheckSlow = TimeSpan.FromDays(1);
	public static readonly TimeSpan HostLookupLifetime = TimeSpan.FromHours(1);

	// How many consecutive guardian rechecks may miss before the next recheck moves from the hourly to the daily tier.
	public const int RecheckMissesBeforeDaily = 3;

	// Consecutive absents before a listening ip is dropped.
	public const int MissedBroadcastsBeforeReset = 2;

	private readonly object _gate = new object();

	// Every address that has answered a broadcast and not yet been absent for MissedBroadcastsBeforeReset sweeps, with when it was first seen. Guarded by _gate.
	private readonly Dictionary<string, Candidate> _candidates = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);

	// Conditions already reported, so each is reported once until Answered clears them. Guarded by _gate.
	private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	// The product last announced for each server. Under _gate.
	private readonly Dictionary<string, string> _serverProducts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

	private readonly TimeProvider _time;

	// The last host lookup: which hint, what it resolved to, and when.
	private string _lookupHint;

	private IReadOnlyCollection<IPAddress> _lookupAddresses;

	private DateTimeOffset _lookupAt;

	// Whether the first answer while the cache is silent has been reported. Reset by CachedAnswered and Moved.
	private bool _waitReported;

	// When the guardian's next recheck is due.
	private DateTimeOffset? _nextRecheck;

	// Consecutive guardian rechecks that missed: at RecheckMissesBeforeDaily the next recheck moves to the daily tier. Reset by any answer. Under _gate.
	private int _recheckMisses;

	private string _guardianHint;

	// When the guardian's switch window opened, and for which hint (_guardianHint). Cleared on a miss, on Moved, and once the window completes.
	private DateTimeOffset? _guardianSince;

	public ServerDiscoveryState(TimeProvider time)
	{
		_time = time ?? TimeProvider.System;
	}

	// The cached server answered: the candidates and the wait report start over.
	public void CachedAnswered()
	{
		lock (_gate)
		{
			_candidates.Clear();
			_waitReported = false;
		}
	}

	// The address changed for a reason outside the switch: whatever was observed concerned the old one. The switch window is cleared with everything else
	// observed.
	public void Moved()
	{
		lock (_gate)
		{
			_candidates.Clear();
			_waitReported = false;
			_guardianSince = null;
		}
	}

	// Called on each sweep while the cached server is silent: ages the candidates (dropping those absent for MissedBroadcastsBeforeReset sweeps), adds new
	// ones, and returns those that have been answering for at least SwitchAfter, together with whether this is the first sweep with an answer since the
	// last reset.
	public (IReadOnlyList<string> Settled, bool FirstThisRun) ObserveWhileCacheSilent(IReadOnlyCollection<string> answered)
	{
		lock (_gate)
		{
			var now = _time.GetUtcNow();
			// The loop works on a snapshot because candidates are removed from the dictionary
			// while it is being walked.
			foreach (var (ip, c) in _candidates.ToList())
			{
				if (answered.Contains(ip, StringComparer.OrdinalIgnoreCase))
				{
					c.Missed = 0;
					continue;
				}
				// A candidate that was absent once and then answers again has its count reset, so
				// only consecutive absences drop it. With the limit at 2, the second missed sweep
				// in a row removes it.
				c.Missed++;
				if (c.Missed >= ServerDiscoveryState.MissedBroadcastsBeforeReset)
				{
					_candidates.Remove(ip);
				}
			}
			foreach (var ip in answered)
			{
				// TryAdd keeps the first-seen time of an existing candidate. A dropped candidate
				// that answers again comes back with a fresh Since and must wait the full
				// SwitchAfter again.
				_candidates.TryAdd(ip, new Candidate
				{
					Since = now
				});
			}

			// The indexer cannot miss here, because every answered address was just added above.
			// For example, an address first seen at 10:00 settles on the first sweep at or after
			// 10:15.
			var settled = answered.Where(ip => now - _candidates[ip].Since >= SwitchAfter).ToList();
			// An empty sweep neither consumes nor sets the first-answer flag, so the report waits
			// for the first sweep that actually has answers.
			var firstThisRun = !_waitReported && answered.Count > 0;
			if (answered.Count > 0)
			{
				_waitReported = true;
			}
			return (settled, firstThisRun);
		}
	}

	// The stored lookup for hint while it is younger than HostLookupLifetime; null otherwise.
	public bool TryGetHostAddresses(string hint, out IReadOnlyCollection<IPAddress> addresses)
	{
		lock (_gate)
		{
			var now = _time.GetUtcNow();
			// A cached empty result still counts as found while it is fresh. Only a never-stored
			// lookup, a different hint or an age of HostLookupLifetime or more misses.
			var found = _lookupAddresses is not null && string.Equals(_lookupHint, hint, StringComparison.OrdinalIgnoreCase) && now - _lookupAt < ServerDiscoveryState.HostLookupLifetime;
			addresses = found ? _lookupAddresses : null;
			return found;
		}
	}

	// Stores a lookup result; a null result is stored as empty.
	public void StoreHostAddresses(string hint, IReadOnlyCollection<IPAddress> addresses)
	{
		lock (_gate)
		{
			_lookupHint = hint;
			// Storing an empty result instead of null makes TryGetHostAddresses treat a failed
			// lookup as cached rather than re-resolving it on every call.
			_lookupAddresses = addresses ?? Array.Empty<IPAddress>();
			_lookupAt = _time.GetUtcNow();
		}
	}

	// A recheck that was due was skipped: the next one is due after the hourly tier.
	public void GuardianRecheckSkipped()
	{
		lock (_gate)
		{
			_nextRecheck = _time.GetUtcNow() + ServerDiscoveryState.GuardianRecheck;
		}
	}

	// Whether a recheck is owed: none has been scheduled yet or the scheduled time has passed.
	public bool GuardianRecheckDue()
	{
		lock (_gate)
		{
			return !_nextRecheck.HasValue || _time.GetUtcNow() >= _nextRecheck.Value;
		}
	}

	// Records the outcome of a guardian recheck for hint. A miss clears any open switch window and schedules the next recheck, on the daily tier after
	// RecheckMissesBeforeDaily misses. The first answer for a hint opens a window; an answer once SwitchAfter has elapsed since then returns true, the only
	// case that does.
	public bool GuardianRechecked(string hint, bool answered)
	{
		lock (_gate)
		{
			var now = _time.GetUtcNow();
			if (!answered)
			{
				_guardianSince = null;
				_recheckMisses++;
				// The first and second misses schedule the next recheck an hour out. The third and
				// later consecutive misses schedule it a day out, until any answer resets the
				// count.
				_nextRecheck = now + (_recheckMisses >= ServerDiscoveryState.RecheckMissesBeforeDaily ? ServerDiscoveryState.GuardianRecheckSlow : ServerDiscoveryState.GuardianRecheck);
				return false;
			}
			_recheckMisses = 0;
			// An answer for a different hint than the open window's discards that window and
			// starts a new one, so the time spent on one hint never carries over to another.
			if (!_guardianSince.HasValue || !string.Equals(_guardianHint, hint, StringComparison.OrdinalIgnoreCase))
			{
				// No window is open for this hint: open a full one.
				_guardianHint = hint;
				_guardianSince = now;
				// The next recheck lands exactly when the window can complete, instead of an hour
				// later.
				_nextRecheck = now + ServerDiscoveryState.SwitchAfter;
				return false;
			}

			if (now - _guardianSince.Value >= ServerDiscoveryState.SwitchAfter)
			{
				_guardianSince = null; // A later match starts a fresh window, so a second switch can only complete through another full SwitchAfter.
				_nextRecheck = now + ServerDiscoveryState.GuardianRecheck;
				return true;
			}

			// The window is still open: recheck when it ends.
			_nextRecheck = _guardianSince.Value + ServerDiscoveryState.SwitchAfter;
			return false;
		}
	}

	// Returns true only the first time a given condition is reported, until Answered clears the record.
	public bool FirstReport(string what)
	{
		lock (_gate)
		{
			return _reported.Add(what);
		}
	}

	// Whether this server's product differs from what was last announced for it; stores it on the way through.
	public bool NoteServerProduct(string server, string product)
	{
		lock (_gate)
		{
			// The comparison is ordinal, so a change only in letter case counts as a new product
			// and is announced.
			if (_serverProducts.TryGetValue(server, out var known) && string.Equals(known, product, StringComparison.Ordinal))
			{
				return false;
			}
			_serverProducts[server] = product;
			return true;
		}
	}

	// A server answered: reported conditions are forgotten so they are reported afresh.
	public void Answered()
	{
		lock (_gate)
		{
			_reported.Clear();
		}
	}

	private sealed class Candidate
	{
		public DateTimeOffset Since;

		// Consecutive sweeps this listener has been absent for. At MissedBroadcastsBeforeReset the candidate is dropped.
		public int Missed;
	}
}
