using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Service;

/// <summary>
/// The in-memory outbox behind <see cref="IStatusOutbox"/>.
/// </summary>
public sealed class StatusOutbox(TimeProvider time) : IStatusOutbox
{
    /// <summary>Results older than this are dropped.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    /// <summary>
    /// The most pending results kept; beyond this the oldest results are dropped.
    /// </summary>
    public const int MaxResults = 200;

    private readonly TimeProvider _time = time;
    private readonly object _gate = new();
    private readonly List<ClientResult> _pending = [];

    public void Add(IEnumerable<ClientResult> results)
    {
        lock (_gate)
        {
            var cutoff = _time.GetUtcNow().UtcDateTime - MaxAge;
            // Expired results are pruned only when new results are added, so Pending can still
            // return results older than MaxAge.
            _pending.RemoveAll(r => r.TimeStamp < cutoff);
            _pending.AddRange(results);

            // The outbox must not grow without bound.
            if (_pending.Count > MaxResults)
            {
                // The oldest are the earliest added, at the front of the list; for example, 210
                // pending keeps the last 200.
                _pending.RemoveRange(0, _pending.Count - MaxResults);
            }
        }
    }

    public IReadOnlyList<ClientResult> Pending()
    {
        // A copy is returned so callers can enumerate it while other threads add or remove.
        lock (_gate) return [.. _pending];
    }

    public void Remove(IEnumerable<ClientResult> delivered)
    {
        // Matching is by reference, so only the exact instances returned from Pending are removed;
        // equal copies stay queued.
        var set = new HashSet<ClientResult>(delivered, ReferenceEqualityComparer.Instance);
        lock (_gate) _pending.RemoveAll(set.Contains);
    }
}
