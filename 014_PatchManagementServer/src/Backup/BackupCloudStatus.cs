/*
 * Holds the live cloud-replication status for backups: a state string checked against
 * BackupCloudStates.All, an optional reason, and rolling 24-hour counters of replicated and
 * restored bytes. The state, the reason and both counter queues are guarded by the private _gate
 * object. The other properties are plain auto-properties with no locking. Each counter entry is
 * stamped from the injected TimeProvider and trimmed on every add and every read, so sums only
 * cover the last day. The Lock semaphore is exposed for callers and is not used by this class.
 */
using System.Linq;
using Patch.Management.Core.Backup;

namespace Patch.Management.Server.Backup;

public sealed class BackupCloudStatus
{
    private readonly System.TimeProvider _time;
    private string _state;

    public BackupCloudStatus(IBackupFeature feature, System.TimeProvider time)
    {
        System.ArgumentNullException.ThrowIfNull(feature);
        _time = time ?? throw new System.ArgumentNullException(nameof(time));
        // The starting state depends only on the feature flag: "not_configured" when cloud is
        // enabled, "off" otherwise.
        _state = feature.CloudEnabled ? "not_configured" : "off";
    }

    private readonly System.Collections.Generic.Queue<(System.DateTimeOffset At, long Bytes)> _replicated = new();
    private readonly System.Collections.Generic.Queue<(System.DateTimeOffset At, long Bytes)> _restored = new();

    public System.Threading.SemaphoreSlim Lock { get; } = new(1, 1);

    private readonly object _gate = new();
    public string State { get { lock (_gate) { return _state; } } }
    public string? Reason { get; private set; }
    public long? LastReplicatedMs { get; set; }
    public long BacklogBytes { get; set; }
    public BackupCloudPolicyResponse? Policy { get; set; }
    public string? BoundStoreId { get; set; }
    public System.DateTimeOffset? NextAttemptAt { get; set; }
    public string? AuditState { get; set; }
    public System.DateTimeOffset? AuditNextAttemptAt { get; set; }

    public void Set(string state, string? reason = null)
    {
        // Any string not in BackupCloudStates.All throws, so State only ever holds a listed value
        // or the constructor's initial one.
        if (System.Array.IndexOf(BackupCloudStates.All, state) < 0)
        {
            throw new System.ArgumentException("Not a cloud state.", nameof(state));
        }
        lock (_gate) { _state = state; Reason = reason; }
    }

    public void CountReplicated(long bytes) => Count(_replicated, bytes);
    public void CountRestored(long bytes) => Count(_restored, bytes);

    /// <summary>
    /// Only the byte total is exposed here, while Restored24h also returns how many restore events
    /// fell in the window.
    /// </summary>
    public long ReplicatedBytes24h => Sum(_replicated).Bytes;
    public (long Count, long Bytes) Restored24h => Sum(_restored);

    private void Count(System.Collections.Generic.Queue<(System.DateTimeOffset, long)> queue, long bytes)
    {
        lock (_gate)
        {
            queue.Enqueue((_time.GetUtcNow(), bytes));
            Trim(queue);
        }
    }

    private (long Count, long Bytes) Sum(System.Collections.Generic.Queue<(System.DateTimeOffset, long)> queue)
    {
        lock (_gate)
        {
            Trim(queue);
            // Item2 is the byte count, so an empty window yields (0, 0).
            return (queue.Count, queue.Sum(e => e.Item2));
        }
    }

    // Drop events older than 24h and cap by count, so a flood stays bounded even within the window.
    private void Trim(System.Collections.Generic.Queue<(System.DateTimeOffset, long)> queue)
    {
        var cutoff = _time.GetUtcNow() - System.TimeSpan.FromHours(24);
        // Only the oldest entries are dropped, because the loop stops at the first entry that is
        // both recent and within the cap. For example, with 100,001 entries that are all within 24
        // hours, exactly one is removed.
        while (queue.Count > 0 && (queue.Peek().Item1 < cutoff || queue.Count > 100_000))
        {
            queue.Dequeue();
        }
    }
}
