using Patch.Management.Core.Backup;
using Patch.Management.Core.Timing;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>A backup run proper, or one that also walks the server's file lists of every root.</summary>
public enum BackupRunKind
{
    Run,
    Reconcile,
}

/// <summary>What <see cref="BackupCoordinator.RunAsync"/> did.</summary>
public enum BackupRunStatus
{
    Ran,
    /// <summary>Another run holds the run lock.</summary>
    Busy,
    /// <summary>The device cannot run now; the status says why.</summary>
    NotReady,
    /// <summary>A reconcile asked for before its gap has passed.</summary>
    NotDue,
}

/// <summary>Why the transfers of a run stopped; <see cref="None"/> while they may go on.</summary>
public enum BackupTransferStop
{
    None,
    Paused,
    PushBack,
    WindowClosed,
    NotDue,
    /// <summary>No usable answer from the server.</summary>
    Transport,
    /// <summary>The server has no backup routes.</summary>
    Dormant,
    /// <summary>The server does not take this device's signature.</summary>
    DeviceAuth,
    QuotaExceeded,
    StoreFull,
    NotLicensed,
    /// <summary>The run reached the policy's longest run time.</summary>
    RunTime,
    /// <summary>The run sent the policy's byte budget.</summary>
    Budget,
}

/// <summary>
/// One run's conversation with the server: where, as whom, under which policy and budget, what it
/// counted, and the first reason its transfers stopped.
/// </summary>
public sealed class BackupRunContext(string serverIp, BackupDeviceSession session, BackupEffectivePolicy policy, BackupTransferBudget budget)
{
    public string ServerIp { get; } = serverIp ?? throw new ArgumentNullException(nameof(serverIp));
    public BackupDeviceSession Session { get; } = session ?? throw new ArgumentNullException(nameof(session));
    public BackupEffectivePolicy Policy { get; } = policy ?? throw new ArgumentNullException(nameof(policy));
    public BackupTransferBudget Budget { get; } = budget ?? throw new ArgumentNullException(nameof(budget));
    /// <summary>What the run counted, in the form of its report.</summary>
    public BackupRunReport Counters { get; } = new();

    public BackupTransferStop Stop { get; private set; }

    public bool Stopped => Stop != BackupTransferStop.None;

    /// <summary>The wait the server asked for with the stop, if any.</summary>
    public TimeSpan? RetryAfter { get; private set; }

    /// <summary>Stops the transfers; the first reason given is the one the run keeps.</summary>
    public void StopTransfers(BackupTransferStop stop, TimeSpan? retryAfter = null)
    {
        if (Stopped || stop == BackupTransferStop.None)
            return;
        Stop = stop;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// True (and the transfers stopped) when <paramref name="reply"/> is no answer the caller can act
    /// on: no reply, no backup routes, a refused device, an answer nobody signed, or the server pushing
    /// back or refusing the licence. Route answers (errors of the request itself) are left to the caller.
    /// </summary>
    public bool StopOnNonAnswer(BackupLanReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        var stop = reply switch
        {
            { Failed: true } or { Kind: BackupAnswerKind.Decoy } => BackupTransferStop.Transport,
            { Kind: BackupAnswerKind.NotFound } => BackupTransferStop.Dormant,
            { Kind: BackupAnswerKind.PreAuth, Status: 401 or 403 } => BackupTransferStop.DeviceAuth,
            { Kind: BackupAnswerKind.PreAuth } => BackupTransferStop.PushBack,
            { Status: 429 or 503, Error: not ("store_full" or "quota_exceeded") } => BackupTransferStop.PushBack,
            { Status: 403, Error: "not_licensed" } => BackupTransferStop.NotLicensed,
            _ => BackupTransferStop.None,
        };
        if (stop == BackupTransferStop.None)
            return false;
        StopTransfers(stop, reply.RetryAfter);
        return true;
    }
}

/// <summary>
/// What one run may still send: the policy's longest run time, its LAN windows and byte budget, and
/// the LAN cap's pace.
/// </summary>
public sealed class BackupTransferBudget
{
    private readonly TimeProvider _time;
    private readonly BackupEffectivePolicy _policy;
    private readonly TokenBucket? _bucket;
    private readonly DateTimeOffset _started;

    public BackupTransferBudget(TimeProvider time, BackupEffectivePolicy policy, TokenBucket? bucket)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _bucket = bucket;
        _started = time.GetUtcNow();
    }

    /// <summary>Bytes taken so far.</summary>
    public long Spent { get; private set; }

    /// <summary>Whether <paramref name="bytes"/> more may go now; the first chunk of a run always fits the byte budget.</summary>
    public BackupTransferStop Check(long bytes)
    {
        var now = _time.GetUtcNow();
        if (now - _started >= _policy.RunMax)
            return BackupTransferStop.RunTime;
        if (!BackupLanWindows.IsOpen(_policy.Windows, now))
            return BackupTransferStop.WindowClosed;
        return _policy.RunBudgetBytes > 0 && Spent > 0 && Spent + bytes > _policy.RunBudgetBytes
            ? BackupTransferStop.Budget : BackupTransferStop.None;
    }

    /// <summary>Counts <paramref name="bytes"/> against the budget and waits as the LAN cap asks.</summary>
    public async Task TakeAsync(long bytes, CancellationToken ct)
    {
        Spent += bytes;
        if (_bucket is not null)
            await _bucket.TakeAsync(bytes, ct).ConfigureAwait(false);
    }
}

/// <summary>The device's LAN cap: one pace per cap, shared by the backup runs and the restores.</summary>
public sealed class BackupLanThrottle(TimeProvider time)
{
    private readonly TimeProvider _time = time ?? throw new ArgumentNullException(nameof(time));
    private readonly Dictionary<int, TokenBucket> _buckets = [];

    /// <summary>The pace for <paramref name="kbps"/>; null when there is no cap.</summary>
    public TokenBucket? For(int kbps)
    {
        if (kbps <= 0)
            return null;
        lock (_buckets)
        {
            if (!_buckets.TryGetValue(kbps, out var bucket))
                _buckets[kbps] = bucket = TokenBucket.ForKbps(_time, kbps);
            return bucket;
        }
    }
}

/// <summary>The reports of finished runs that the server has not acknowledged yet, oldest first.</summary>
public sealed class BackupReportOutbox
{
    /// <summary>The most reports kept; beyond it the oldest are dropped.</summary>
    public const int MaxReports = 1000;

    private readonly List<BackupRunReport> _reports = [];

    public int Count
    {
        get { lock (_reports) return _reports.Count; }
    }

    public void Add(BackupRunReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        lock (_reports)
        {
            _reports.Add(report);
            if (_reports.Count > MaxReports)
                _reports.RemoveRange(0, _reports.Count - MaxReports);
        }
    }

    public IReadOnlyList<BackupRunReport> Peek(int count)
    {
        lock (_reports) return [.. _reports.Take(count)];
    }

    /// <summary>Drops the reports of the runs the server acknowledged.</summary>
    public void Remove(IEnumerable<string> runIds)
    {
        var acked = new HashSet<string>(runIds, StringComparer.Ordinal);
        lock (_reports) _reports.RemoveAll(r => acked.Contains(r.RunId));
    }
}

/// <summary>The backup status the tray is shown, swapped whole by the coordinator.</summary>
public sealed record BackupStatusSnapshot(
    string State,
    long? LastRunMs,
    long? LastSuccessMs,
    long PendingFiles,
    long PendingBytes,
    long LockedFiles,
    long UnreadableFiles,
    long ActiveRoots,
    long RefusedRoots,
    string? LastOutcome)
{
    /// <summary>The status before the index has been read.</summary>
    public static readonly BackupStatusSnapshot Initial = new("idle", null, null, 0, 0, 0, 0, 0, 0, null);

    public long? NextRunMs { get; init; }
    public BackupTrayPolicy? Policy { get; init; }
    public List<BackupTrayRoot> RootList { get; init; } = [];
    public long? QuotaBytes { get; init; }
    public long? QuotaUsedBytes { get; init; }
    public BackupTrayCloud? Cloud { get; init; }
}
