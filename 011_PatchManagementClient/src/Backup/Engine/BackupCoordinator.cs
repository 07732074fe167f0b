using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Licensing;
using Patch.Management.Core.Timing;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// Owns whether backup work is available and runs it one run at a time. A run that meets a run already
/// going returns at once. <see cref="RequestSyncNowAsync" /> asks the backup run job to run now and has no
/// effect while that job does not exist.
///
/// One run end to end: ask the server who this device is, keep the policy, register the roots, scan each root,
/// reconcile the index, upload what is pending, send the change plans, send the reports that are still waiting,
/// and retire the roots the server no longer lists.
/// </summary>
public sealed class BackupCoordinator
{
    private readonly SemaphoreSlim _run = new(1, 1);
    private readonly BackupActivation _activation;
    private readonly BackupEnrollment _enrollment;
    private readonly BackupDeviceStore _devices;
    private readonly BackupServerClient _server;
    private readonly IServerApiClient _serverApi;
    private readonly BackupIndexStore _index;
    private readonly BackupPolicyCheck _policyCheck;
    private readonly IBackupFileSystem _fs;
    private readonly BackupDirectoryScanner _scanner;
    private readonly BackupUploadEngine _uploads;
    private readonly BackupChangeSender _changes;
    private readonly BackupIndexReconciler _reconciler;
    private readonly BackupReportOutbox _outbox;
    private readonly BackupLanThrottle _throttle;
    private readonly IJobKicks _kicks;
    private readonly IPmLicense _license;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupCoordinator> _logger;

    private volatile BackupStatusSnapshot _snapshot = BackupStatusSnapshot.Initial;
    private volatile bool _migrated;
    private bool _privilegeTried;
    private long _pausedUntilMs;
    private volatile BackupQuota? _quota;
    private volatile BackupMeCloud? _cloud;
    private readonly BackoffCounter _pushBacks = new(PushBack);

    /// <summary>The backoff for a push-back without <c>Retry-After</c>, from 30 seconds up to an hour.</summary>
    public static readonly Backoff PushBack = new(TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));

    // kv rows the coordinator keeps
    public const string KvPolicy = "policy";
    public const string KvLastTransfer = "last_transfer_ms";
    public const string KvLastReconcile = "last_reconcile_ms";
    public const string KvTransferNotBefore = "transfer_not_before_ms";
    public const string KvPausedUntil = "paused_until_ms";

    /// <summary>How many finished runs the index keeps.</summary>
    public const int KeepRuns = 1000;

    public BackupCoordinator(BackupActivation activation, BackupEnrollment enrollment, BackupDeviceStore devices,
        BackupServerClient server, IServerApiClient serverApi, BackupIndexStore index, BackupPolicyCheck policyCheck,
        IBackupFileSystem fs, BackupDirectoryScanner scanner, BackupUploadEngine uploads, BackupChangeSender changes,
        BackupIndexReconciler reconciler, BackupReportOutbox outbox, BackupLanThrottle throttle, IJobKicks kicks,
        IPmLicense license, TimeProvider time, ILogger<BackupCoordinator> logger)
    {
        _license = license ?? throw new ArgumentNullException(nameof(license));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        _enrollment = enrollment ?? throw new ArgumentNullException(nameof(enrollment));
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _serverApi = serverApi ?? throw new ArgumentNullException(nameof(serverApi));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _policyCheck = policyCheck ?? throw new ArgumentNullException(nameof(policyCheck));
        _fs = fs ?? throw new ArgumentNullException(nameof(fs));
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        _uploads = uploads ?? throw new ArgumentNullException(nameof(uploads));
        _changes = changes ?? throw new ArgumentNullException(nameof(changes));
        _reconciler = reconciler ?? throw new ArgumentNullException(nameof(reconciler));
        _outbox = outbox ?? throw new ArgumentNullException(nameof(outbox));
        _throttle = throttle ?? throw new ArgumentNullException(nameof(throttle));
        // Kicks may be null; a no-op stands in, so requests quietly do nothing.
        _kicks = kicks ?? NullJobKicks.Instance;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public BackupStatusSnapshot Snapshot => _snapshot;

    /// <summary>
    /// The semaphore has one slot, so a count of zero means someone holds it: a backup run or work
    /// passed to WithRunLockAsync. Either one makes this read true.
    /// </summary>
    public bool Running => _run.CurrentCount == 0;

    private long NowMs => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>Asks the backup job to run now. It has no effect when that job does not exist.</summary>
    public Task<DateTimeOffset?> RequestSyncNowAsync(string? reason)
        => _kicks.RequestAsync(ClientTimings.BackupRunJob, reason);

    /// <summary>Until when transfers are paused; null when they are not.</summary>
    public long? PausedUntilMs
    {
        get
        {
            var until = Interlocked.Read(in _pausedUntilMs);
            // A pause time in the past reads as null. The stored value is left as it is; only
            // ResumeAsync writes 0.
            return until > NowMs ? until : null;
        }
    }

    /// <summary>Opens the index and loads the stored pause and status; false when the index is unusable.</summary>
    public async Task<bool> EnsureIndexAsync(CancellationToken ct)
    {
        if (_migrated)
        {
            return true;
        }

        try
        {
            await _index.MigrateAsync(ct).ConfigureAwait(false);
            // A missing or unparseable kv row becomes 0, meaning no pause.
            Interlocked.Exchange(ref _pausedUntilMs, await KvLongAsync(KvPausedUntil, ct).ConfigureAwait(false) ?? 0);
            _migrated = true;
            await SeedSnapshotAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (BackupIndexUnavailableException ex)
        {
            _logger.LogError("Backup index is not available: {Reason}", ex.Reason);
            return false;
        }
    }

    /// <summary>Whether this device is currently able to hold a server conversation, and the reason when it is not.</summary>
    public async Task<(BackupConnection? Connection, string? Reason)> ConnectAsync(CancellationToken ct)
    {
        if (_activation.State != BackupActivationState.Active)
        {
            return (null, "dormant");
        }

        // Any enrollment state other than "idle" is passed back as the reason.
        if (_enrollment.State != "idle")
        {
            return (null, _enrollment.State);
        }

        if (!_license.Allows(PmFeature.BackupClient))
        {
            return (null, "not_licensed");
        }

        if (_devices.Load(out var identity) != AuthFileStatus.Ok || identity is null || !identity.Enrolled)
        {
            return (null, "not_enrolled");
        }

        if (!await EnsureIndexAsync(ct).ConfigureAwait(false))
        {
            return (null, "error");
        }

        var serverIp = await _serverApi.ResolveServerIpAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return (null, "server_unreachable");
        }

        var session = identity.OpenSession();
        return session is null ? (null, "error") : (new BackupConnection(serverIp, session), null);
    }

    /// <summary>Whether the license carries backup, without looking at where the device is.</summary>
    public bool Licensed => _license.Allows(PmFeature.BackupClient);

    /// <summary>
    /// The stored policy, limited to what the device accepts, or null when there is none or the index is unusable.
    /// It does not ask the server and does not change anything.
    /// </summary>
    public async Task<BackupEffectivePolicy?> EffectivePolicyAsync(CancellationToken ct)
    {
        if (!await EnsureIndexAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        return await StoredPolicyAsync(ct).ConfigureAwait(false) is { } stored ? _policyCheck.Apply(stored.Policy) : null;
    }

    /// <summary>Keeps the transfers off until the moment given; local machine work goes on.</summary>
    public async Task PauseAsync(long untilMs, CancellationToken ct)
    {
        await KvSetAsync(KvPausedUntil, untilMs, ct).ConfigureAwait(false);
        Interlocked.Exchange(ref _pausedUntilMs, untilMs);
        _logger.LogInformation("Backup transfers paused by a user until {Until}",
            DateTimeOffset.FromUnixTimeMilliseconds(untilMs).ToString("u", CultureInfo.InvariantCulture));
    }

    /// <summary>Lets the transfers run again right away.</summary>
    public async Task ResumeAsync(CancellationToken ct)
    {
        await KvSetAsync(KvPausedUntil, 0, ct).ConfigureAwait(false);
        Interlocked.Exchange(ref _pausedUntilMs, 0);
    }

    /// <summary>Runs one backup run, or returns at once when one is already running or the client is off.</summary>
    public async Task<BackupRunStatus> RunAsync(BackupRunKind kind, bool kicked, CancellationToken ct)
    {
        // WaitAsync with zero timeout tries the lock without waiting, so a second run returns Busy
        // at once instead of queueing behind the first; WithRunLockAsync, by contrast, waits.
        if (!await _run.WaitAsync(0, ct).ConfigureAwait(false))
        {
            return BackupRunStatus.Busy;
        }

        try
        {
            return await RunLockedAsync(kind, kicked, ct).ConfigureAwait(false);
        }
        finally
        {
            _run.Release();
        }
    }

    /// <summary>
    /// Runs <paramref name="work" /> while holding the one run lock the backup run itself takes, so other
    /// work and a backup run never read or write the same rows at the same time.
    /// </summary>
    public async Task<T> WithRunLockAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(work);
        await _run.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await work(ct).ConfigureAwait(false);
        }
        finally
        {
            _run.Release();
        }
    }

    // Lock first, then check the state: an enrolled-but-off device produces nothing and opens no database.
    private async Task<BackupRunStatus> RunLockedAsync(BackupRunKind kind, bool kicked, CancellationToken ct)
    {
        if (_activation.State != BackupActivationState.Active)
        {
            return NotReady("dormant");
        }

        if (_enrollment.State != "idle")
        {
            return NotReady(_enrollment.State);
        }

        if (_devices.Load(out var identity) != AuthFileStatus.Ok || identity is null || !identity.Enrolled)
        {
            return NotReady("not_enrolled");
        }

        if (!await EnsureIndexAsync(ct).ConfigureAwait(false))
        {
            return NotReady("error");
        }

        if (kind == BackupRunKind.Reconcile)
        {
            var last = await KvLongAsync(KvLastReconcile, ct).ConfigureAwait(false);
            var held = await StoredPolicyAsync(ct).ConfigureAwait(false);
            // With no stored policy the gap is 24 hours. Otherwise it is the reconcile gap after
            // the device's own limits are applied.
            var gap = held is null ? TimeSpan.FromHours(24) : _policyCheck.Apply(held.Policy).Reconcile;
            // A worked number: last 1,000 and a 24 h gap (86,400,000 ms) give NotDue until the
            // clock passes 86,401,000. A missing last value is always due.
            if (last is { } l && l + (long)gap.TotalMilliseconds > NowMs)
            {
                return BackupRunStatus.NotDue;
            }
        }

        var serverIp = await _serverApi.ResolveServerIpAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return NotReady("server_unreachable");
        }

        using var session = identity.OpenSession();
        if (session is null)
        {
            return NotReady("error");
        }

        // me first: the device asks who it is and adopts the policy and the quota in the answer.
        var me = await _server.MeAsync(serverIp, session, ct).ConfigureAwait(false);
        if (me.Failed)
        {
            return NotReady("server_unreachable");
        }

        // A plain 404 says this PM server has no backup routes: stay off.
        if (me.Kind == BackupAnswerKind.NotFound)
        {
            _activation.Deactivate("the PM server has no backup routes (plain 404 on me)");
            return NotReady("dormant");
        }

        // Anything other than a sealed 200 with a body stops the run and asks the probe job to
        // check enrollment again.
        if (me.Kind != BackupAnswerKind.Sealed || me.Status != 200 || me.Body is null)
        {
            // Enrollment must recheck before more work.
            await _kicks.RequestAsync(ClientTimings.BackupProbeJob, "backup me answered " + me.Status.ToString(CultureInfo.InvariantCulture)).ConfigureAwait(false);
            return NotReady(me.Error ?? "error");
        }

        // Quota and cloud state are kept for the tray even when the policy step below fails.
        _quota = me.Body.Quota;
        _cloud = me.Body.Cloud;

        var stored = await EnsurePolicyAsync(serverIp, session, me.Body.PolicyEtag, ct).ConfigureAwait(false);
        if (stored is null)
        {
            return NotReady("no_policy");
        }

        var policy = _policyCheck.Apply(stored.Policy);
        // The license is checked again after the policy is applied, so a run never scans or
        // transfers without it.
        if (!_license.Allows(PmFeature.BackupClient))
        {
            return NotReady("not_licensed");
        }

        // The server no longer permits a user pause: a pause still running ends with this run.
        if (policy.AllowUserPauseMaxMin == 0 && Interlocked.Read(in _pausedUntilMs) > NowMs)
        {
            _logger.LogInformation("Backup: the user pause ends, the policy no longer allows a pause");
            await ResumeAsync(ct).ConfigureAwait(false);
        }

        // The flag is set before the attempt, so the privilege is tried once per process whether
        // it succeeds or not.
        if (!_privilegeTried)
        {
            _privilegeTried = true;
            if (!_fs.TryEnableBackupPrivilege(out var reason))
            {
                _logger.LogInformation("Backup reads without SeBackupPrivilege ({Reason})", reason);
            }
        }

        var started = NowMs;
        var runId = Guid.NewGuid().ToString("D");
        // The transfer budget is built fresh for each run from the policy and the LAN cap that
        // policy names.
        var run = new BackupRunContext(serverIp, session, policy, new BackupTransferBudget(_time, policy, _throttle.For(policy.LanCapKbps)));
        var outcome = "ok";
        try
        {
            outcome = await RunRootsAsync(kind, kicked, me.Body!, policy, run, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            outcome = "cancelled";
            throw;
        }
        catch
        {
            outcome = "failed";
            throw;
        }
        finally
        {
            // Uses CancellationToken.None so the run row, the report outbox and the tray status
            // are still written after a cancelled or failed run. The catch blocks set outcome
            // before this runs.
            await FinishAsync(runId, kind, started, outcome, run, policy, CancellationToken.None).ConfigureAwait(false);
        }

        // Checked after FinishAsync, so the run row and status are recorded before the client goes
        // dormant.
        if (run.Stop == BackupTransferStop.Dormant)
        {
            _activation.Deactivate("the PM server has no backup routes (plain 404)");
        }

        // A device answer that rejects the device; enrollment must recheck.
        if (run.Stop == BackupTransferStop.DeviceAuth)
        {
            await _kicks.RequestAsync(ClientTimings.BackupProbeJob, "backup device answer").ConfigureAwait(false);
        }

        return BackupRunStatus.Ran;
    }

    // ---- one run ------------------------------------------------------------

    /// <summary>
    /// One run over the roots. Returns the run's outcome: "failed" when the server could not be used, "partial" when
    /// a root was incomplete, files were skipped or errors were counted, or the transfers stopped for another reason
    /// than a pause, a closed window or an interval not yet due; "ok" otherwise.
    /// </summary>
    private async Task<string> RunRootsAsync(BackupRunKind kind, bool kicked, BackupMeResponse me, BackupEffectivePolicy policy, BackupRunContext run, CancellationToken ct)
    {
        var roots = await SyncRootsAsync(policy, ct).ConfigureAwait(false);
        // Roots in a probe state are included, so a folder that has come back is probed again.
        // Retired and profile_not_loaded roots are left out.
        var active = roots.Where(r => r.state == "active" || IsProbeState(r.state)).ToList();
        var incomplete = false;
        if (active.Count > 0)
        {
            // The result is not checked here. A failed registration stops transfers inside the run
            // context, which the later loops test.
            await RegisterAsync(active, run, ct).ConfigureAwait(false);
        }

        var usable = new List<(BackupRootRow Root, string FinalPath)>();
        foreach (var root in active)
        {
            ct.ThrowIfCancellationRequested();
            // The probe's error text becomes the root's state, and the root is skipped for this
            // run.
            var probe = _fs.ProbeRoot(root.local_path!);
            if (probe.Error is { } missing)
            {
                await SaveRootAsync(root, r => { r.state = missing; r.hold_reason = "root_missing"; }, ct).ConfigureAwait(false);
                incomplete = true;
                continue;
            }

            // A root scanned for the first time has no stored identity, so it does not count as
            // changed.
            var identityChanged = root.identity is not null && !string.Equals(root.identity, probe.Identity, StringComparison.Ordinal);
            var userRules = policy.AllowUserExclusions ? await UserRulesAsync(root, ct).ConfigureAwait(false) : [];
            var filter = new BackupFilter(policy, userRules, _fs.NameKey);
            var scan = await _scanner.ScanAsync(root, probe.FinalPath, filter, ct).ConfigureAwait(false);
            run.Counters.FilesScanned += scan.FilesSeen;

            // The hold reason is worked out before ForgetAbsentAsync removes rows, so it sees the
            // scan as it was found.
            var hold = BackupDeletePrecheck.HoldReason(root, probe, identityChanged, scan);
            if (identityChanged)
            {
                _logger.LogWarning("Backup root {RootId} was replaced (its folder identity changed); no deletions are sent for it", root.root_id);
                await ForgetAbsentAsync(root, ct).ConfigureAwait(false);
            }

            if (!scan.Complete)
            {
                incomplete = true;
            }

            var now = NowMs;
            // SaveRootAsync changes the in-memory row as well, so the hold_reason and state set
            // here are what the transfer loop below reads.
            await SaveRootAsync(root, r =>
            {
                r.state = "active";
                r.identity = probe.Identity;
                r.fs = probe.FileSystem;
                r.hold_reason = hold;
                r.last_scan_ms = now;
                if (scan.Complete)
                {
                    r.last_complete_scan_ms = now;
                }
            }, ct).ConfigureAwait(false);
            usable.Add((root, probe.FinalPath));
        }

        if (me.Holds is not null)
        {
            // Null hold ids are dropped before the call; the null-forgiving operator only quiets
            // the nullable check.
            await _changes.ReleaseClosedHoldsAsync(me.Holds.Select(h => h.HoldId).Where(h => h is not null).ToList()!, ct).ConfigureAwait(false);
        }

        // Reconcile before any transfer: rows whose fingerprint says the server lost them are back in pending,
        // so this run's upload and change plans send the missing content without needing another run.
        foreach (var (root, _) in usable)
        {
            if (run.Stopped)
            {
                break;
            }

            // A root is reconciled on a Reconcile run, or on any run where the server's generation
            // differs from the one last reconciled. A false result marks the run partial but does
            // not stop the other roots.
            if ((kind == BackupRunKind.Reconcile || root.reconciled_generation != root.server_generation)
                && !await _reconciler.ReconcileRootAsync(root, run, ct).ConfigureAwait(false))
            {
                incomplete = true;
            }
        }

        if (kind == BackupRunKind.Reconcile && !run.Stopped)
        {
            await KvSetAsync(KvLastReconcile, NowMs, ct).ConfigureAwait(false);
        }

        // The transfer decision comes after reconciliation, so rows put back into pending above
        // can go out in this same run.
        var transfersStop = await TransferDueAsync(kind, kicked, policy, ct).ConfigureAwait(false);
        if (transfersStop != BackupTransferStop.None)
        {
            run.StopTransfers(transfersStop);
        }
        else if (!run.Stopped)
        {
            var identityChanged = me.StoreState == "ok";
            foreach (var (root, finalPath) in usable)
            {
                if (run.Stopped)
                {
                    break;
                }

                // Uploads run only while the server store state is "ok". A failed upload clears
                // registered and skips this root's change plans.
                if (identityChanged && !await _uploads.UploadRootAsync(root, finalPath, run, ct).ConfigureAwait(false))
                {
                    await SaveRootAsync(root, r => r.registered = false, ct).ConfigureAwait(false);
                    continue;
                }

                if (run.Stopped)
                {
                    break;
                }

                // Change plans go only for a root without a delete hold, and only while the store
                // is "ok" or "full".
                if (root.hold_reason is null
                    && me.StoreState is "ok" or "full"
                    && !await _changes.SendRootAsync(root, run, ct).ConfigureAwait(false))
                {
                    await SaveRootAsync(root, r => r.registered = false, ct).ConfigureAwait(false);
                }
            }

            await AfterTransfersAsync(run, ct).ConfigureAwait(false);
        }

        // Transport, dormant and device-auth stops mean the server could not be used, so the run
        // is "failed" whatever was scanned.
        if (run.Stop is BackupTransferStop.Transport or BackupTransferStop.Dormant or BackupTransferStop.DeviceAuth)
        {
            return "failed";
        }

        // Stops caused by a pause, a closed window or an interval not yet due are expected, so
        // they alone do not make the run partial.
        var stoppedEarly = run.Stopped
            && run.Stop is not (BackupTransferStop.Paused or BackupTransferStop.WindowClosed or BackupTransferStop.NotDue);
        return stoppedEarly || incomplete || run.Counters.Locked > 0 || run.Counters.Unreadable > 0 || run.Counters.Errors > 0
            ? "partial" : "ok";
    }

    /// <summary>
    /// Whether the transfers wait for this run: the pause, the push-back and the window are checked before the
    /// interval, so a closed window or a push-back is not confused with an interval that has not elapsed yet.
    /// </summary>
    private async Task<BackupTransferStop> TransferDueAsync(BackupRunKind kind, bool kicked, BackupEffectivePolicy policy, CancellationToken ct)
    {
        var now = NowMs;
        // The pause is read from memory. EnsureIndexAsync loads it from kv, and PauseAsync and
        // ResumeAsync keep both copies in step.
        if (Interlocked.Read(in _pausedUntilMs) > now)
        {
            return BackupTransferStop.Paused;
        }

        // The push-back time lives in the kv table, so it survives a service restart. A value at
        // or before now no longer blocks.
        if (await KvLongAsync(KvTransferNotBefore, ct).ConfigureAwait(false) is { } notBefore && notBefore > now)
        {
            return BackupTransferStop.PushBack;
        }

        if (!BackupLanWindows.IsOpen(policy.Windows, _time.GetUtcNow()))
        {
            return BackupTransferStop.WindowClosed;
        }

        // A kicked run or a reconcile skips only the interval. A pause, a push-back or a closed
        // window still stops it, because those are checked first.
        if (kicked || kind == BackupRunKind.Reconcile)
        {
            return BackupTransferStop.None;
        }

        // A worked number: last 5,000 with a 15 min interval (900,000 ms) gives NotDue until now
        // passes 905,000. A run with no recorded last transfer is always due.
        return await KvLongAsync(KvLastTransfer, ct).ConfigureAwait(false) is { } last && last + (long)policy.Interval.TotalMilliseconds > now
            ? BackupTransferStop.NotDue : BackupTransferStop.None;
    }

    /// <summary>Records what the run's transfers ran into and schedules the next pass; a device that ran clean resets the backoff.</summary>
    private async Task AfterTransfersAsync(BackupRunContext run, CancellationToken ct)
    {
        var now = NowMs;
        switch (run.Stop)
        {
            case BackupTransferStop.PushBack:
                // The wait comes from the push-back counter, which is given the server's
                // Retry-After. Consecutive push-backs without a Reset grow within the 30 s to 1 h
                // range of PushBack.
                var wait = _pushBacks.Fail(run.RetryAfter);
                await KvSetAsync(KvTransferNotBefore, now + (long)wait.TotalMilliseconds, ct).ConfigureAwait(false);
                break;
            case BackupTransferStop.StoreFull:
                // A positive Retry-After from the server wins. Otherwise the defer is six hours
                // spread by Jitter with a 0.2 factor, so many devices do not return at the same
                // moment.
                var defer = run.RetryAfter is { } a && a > TimeSpan.Zero ? a : Jitter.Spread(TimeSpan.FromHours(6), 0.2);
                await KvSetAsync(KvTransferNotBefore, now + (long)defer.TotalMilliseconds, ct).ConfigureAwait(false);
                break;
            // A transport stop changes neither the last transfer time nor the backoff, so the next
            // run is not held back by the interval.
            case BackupTransferStop.Transport:
                break;
            // Every other stop, including none, counts as a completed pass: the backoff resets and
            // the interval restarts from now.
            default:
                _pushBacks.Reset();
                await KvSetAsync(KvLastTransfer, now, ct).ConfigureAwait(false);
                break;
        }
    }

    // ---- policy and roots ---------------------------------------------------

    /// <summary>
    /// Brings the policy's root list into the index and gives every root the policy does not list
    /// <c>retired</c> state, so a run never reads or sends anything the server does not know about.
    /// </summary>
    private Task<List<BackupRootRow>> SyncRootsAsync(BackupEffectivePolicy policy, CancellationToken ct)
    {
        return _index.WriteAsync(async (db, token) =>
        {
            var now = NowMs;
            var rows = await db.Roots.ToListAsync(token).ConfigureAwait(false);
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var candidate in policy.Roots)
            {
                keep.Add(candidate.RootKey);
                // SingleOrDefault throws if two rows share a root key, so root_key is expected to
                // be unique in the index.
                var row = rows.SingleOrDefault(r => r.root_key == candidate.RootKey);
                if (row is null)
                {
                    row = new BackupRootRow
                    {
                        root_id = Guid.NewGuid().ToString("D"), root_key = candidate.RootKey, kind = candidate.Kind,
                        created_ms = now, state = "active",
                    };
                    db.Roots.Add(row);
                    rows.Add(row);
                }

                row.policy_hint = candidate.PolicyHint;
                row.owner_sid = candidate.OwnerSid;
                row.updated_ms = now;
                // A root whose profile hive is not loaded keeps its stored path. It takes the
                // server's state if one is given; otherwise an unknown or retired root is marked
                // profile_not_loaded.
                if (candidate.HiveNotLoaded)
                {
                    // A hive that is not loaded keeps its path; only the state is updated.
                    if (candidate.State is not null)
                    {
                        row.state = candidate.State;
                    }
                    else if (row.local_path is null || row.state == "retired")
                    {
                        row.state = "profile_not_loaded";
                    }

                    continue;
                }

                if (!string.Equals(row.local_path, candidate.Path, StringComparison.Ordinal))
                {
                    row.local_path = candidate.Path;
                }

                // A state from the server wins. Otherwise probe states and active are kept, and
                // anything else, such as retired or profile_not_loaded, becomes active again.
                row.state = candidate.State ?? (IsProbeState(row.state) || row.state == "active" ? row.state : "active");
            }

            // Roots the policy no longer lists are marked retired, not deleted, so their rows
            // remain for later.
            foreach (var row in rows.Where(r => !keep.Contains(r.root_key) && r.state != "retired"))
            {
                row.state = "retired";
                row.updated_ms = now;
            }

            await db.SaveChangesAsync(token).ConfigureAwait(false);

            // A run and its retries go over the roots in the same order.
            return rows.OrderBy(r => r.created_ms).ThenBy(r => r.root_id, StringComparer.Ordinal).ToList();
        }, ct);
    }

    private static bool IsProbeState(string? state) => state is "missing" or "root_unsupported" or "root_link";

    /// <summary>
    /// Registers the active roots so the server gives each one a generation, and keeps the generation the
    /// answer carries.
    /// </summary>
    private async Task<bool> RegisterAsync(List<BackupRootRow> roots, BackupRunContext run, CancellationToken ct)
    {
        var reply = await _server.RootsAsync(run.ServerIp, run.Session, new BackupRootsRequest
        {
            Roots = roots.Select(r => new BackupRootRegistration
            {
                RootId = r.root_id, Kind = r.kind, DisplayName = DisplayName(r), OwnerName = _policyCheck.OwnerName(r)
            }).ToList(),
        }, ct).ConfigureAwait(false);
        if (run.StopOnNonAnswer(reply))
        {
            return false;
        }

        // A non-200 answer or one without a root list counts one error and stops transfers as a
        // transport failure.
        var answer = reply.Is(200) ? reply.Read<BackupRootsResponse>() : null;
        if (answer?.Roots is null)
        {
            run.Counters.Errors++;
            run.StopTransfers(BackupTransferStop.Transport);
            _logger.LogWarning("Backup POST roots answered {Status} {Error}", reply.Status, reply.Error ?? "(no code)");
            return false;
        }

        await _index.WriteAsync(async (db, token) =>
        {
            foreach (var generation in answer.Roots)
            {
                var row = await db.Roots.SingleOrDefaultAsync(r => r.root_id == generation.RootId, token).ConfigureAwait(false);
                // The generation is written to both the tracked row and the caller's row, so the
                // reconcile check later in this run sees the new value. Answers for root ids not
                // sent are ignored.
                var local = roots.SingleOrDefault(r => r.root_id == generation.RootId);
                if (row is not null && local is not null)
                {
                    row.registered = true;
                    row.server_generation = generation.Generation;
                    local.registered = true;
                    local.server_generation = generation.Generation;
                }
            }

            await db.SaveChangesAsync(token).ConfigureAwait(false);
            return 0;
        }, ct).ConfigureAwait(false);
        return true;
    }

    // ---- stored values ------------------------------------------------------

    private Task SaveRootAsync(BackupRootRow root, Action<BackupRootRow> change, CancellationToken ct)
    {
        return _index.WriteAsync(async (db, token) =>
        {
            // The change is applied to the in-memory row even when the database row no longer
            // exists.
            change(root);
            var row = await db.Roots.SingleOrDefaultAsync(r => r.root_id == root.root_id, token).ConfigureAwait(false);
            if (row is null)
            {
                return 0;
            }

            change(row);
            row.updated_ms = NowMs;
            await db.SaveChangesAsync(token).ConfigureAwait(false);
            return 0;
        }, ct);
    }

    /// <summary>
    /// A replaced backup folder reuses the same relative paths, so the index rows of the old folder have to stop
    /// being matchable: queued deletes are dropped, and absent entries without a delete record are removed together
    /// with their uploads. Called when the root identity changed.
    /// </summary>
    private Task ForgetAbsentAsync(BackupRootRow root, CancellationToken ct)
    {
        return _index.WriteAsync(async (db, token) =>
        {
            // The order matters: queued deletes go first, then uploads, then entries. The uploads
            // query reads the entry set, so deleting entries first would leave their uploads
            // behind.
            await db.Tombstones.Where(t => t.root_id == root.root_id && t.state == "queued").ExecuteDeleteAsync(token).ConfigureAwait(false);
            var gone = db.Entries.Where(e => e.root_id == root.root_id && e.state == "absent"
                && !db.Tombstones.Any(t => t.entry_id == e.entry_id));
            await db.Uploads.Where(u => gone.Any(e => e.entry_id == u.entry_id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            await gone.ExecuteDeleteAsync(token).ConfigureAwait(false);
            return 0;
        }, ct);
    }

    private async Task<List<BackupResolvedUserRule>> UserRulesAsync(BackupRootRow root, CancellationToken ct)
    {
        await using var db = _index.CreateContext();
        var rows = await db.UserRules.AsNoTracking().Where(r => r.root_id == root.root_id).ToListAsync(ct).ConfigureAwait(false);
        var resolved = new List<BackupResolvedUserRule>();
        foreach (var rule in rows)
        {
            var exclude = rule.action == "exclude";
            // A rule that names an entry no longer in this root is dropped. A rule with neither an
            // entry nor a glob is ignored.
            if (rule.entry_id is { } id)
            {
                if (await db.Entries.AsNoTracking().Where(e => e.entry_id == id && e.root_id == root.root_id)
                    .Select(e => e.rel_path).SingleOrDefaultAsync(ct).ConfigureAwait(false) is { } rel)
                {
                    resolved.Add(new BackupResolvedUserRule(rel, null, exclude));
                }
            }
            else if (rule.glob is not null)
            {
                resolved.Add(new BackupResolvedUserRule(null, rule.glob, exclude));
            }
        }

        return resolved;
    }

    /// <summary>
    /// The policy on <c>/me</c> names the same etag the stored one carries, so the saved answer is still right
    /// and no policy call is made; otherwise the server's answer becomes the new one, or the stored one stays.
    /// </summary>
    private async Task<BackupPolicyResponse?> EnsurePolicyAsync(string serverIp, BackupDeviceSession session, string? etag, CancellationToken ct)
    {
        var stored = await StoredPolicyAsync(ct).ConfigureAwait(false);
        // A null etag on /me never matches, so the policy endpoint is always asked in that case.
        if (stored is not null && etag is not null && string.Equals(stored.Etag, etag, StringComparison.Ordinal))
        {
            return stored;
        }

        // When the fetch gives nothing usable, the stored policy stays in force.
        return await FetchPolicyAsync(serverIp, session, stored, ct).ConfigureAwait(false) ?? stored;
    }

    /// <summary>
    /// Asks the policy endpoint with the etag the device holds, keeps a new answer and puts the policy into the
    /// status the tray shows.
    /// </summary>
    public async Task RefreshPolicyAsync(CancellationToken ct)
    {
        if (_activation.State != BackupActivationState.Active || _enrollment.State != "idle")
        {
            return;
        }

        if (_devices.Load(out var identity) != AuthFileStatus.Ok || identity is null || !identity.Enrolled)
        {
            return;
        }

        if (!await EnsureIndexAsync(ct).ConfigureAwait(false))
        {
            return;
        }

        var serverIp = await _serverApi.ResolveServerIpAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(serverIp))
        {
            return;
        }

        using var session = identity.OpenSession();
        if (session is null)
        {
            return;
        }

        var current = await FetchPolicyAsync(serverIp, session, await StoredPolicyAsync(ct).ConfigureAwait(false), ct).ConfigureAwait(false);
        if (current is null)
        {
            return;
        }

        _logger.LogDebug("Backup policy {Etag} is current", current.Etag);
        _snapshot = _snapshot with { Policy = PolicySummary(_policyCheck.Apply(current.Policy)) };
    }

    /// <summary>
    /// The policy endpoint with the etag the device holds; a new answer replaces the stored one, an unusable
    /// answer is logged and leaves the stored one in place.
    /// </summary>
    private async Task<BackupPolicyResponse?> FetchPolicyAsync(string serverIp, BackupDeviceSession session, BackupPolicyResponse? stored, CancellationToken ct)
    {
        var reply = await _server.PolicyAsync(serverIp, session, stored?.Etag, ct).ConfigureAwait(false);
        // A failed or unsealed answer returns null, and callers fall back to the stored policy.
        if (reply.Failed || reply.Kind != BackupAnswerKind.Sealed)
        {
            return null;
        }

        // NOT_MODIFIED is 304 with no body; the stored policy stays the one to apply.
        if (reply.Status == 304)
        {
            return stored;
        }

        var fresh = reply.Is(200) ? reply.Read<BackupPolicyResponse>() : null;
        // A new policy is kept only if it carries an etag and its body passes IsUsable; otherwise
        // kv is left unchanged.
        if (fresh?.Etag is null || !BackupPolicyCheck.IsUsable(fresh.Policy))
        {
            _logger.LogWarning("Backup policy answer {Status} is not usable; the last policy stays", reply.Status);
            return null;
        }

        // The kv table holds the policy as UTF-8 JSON text, which StoredPolicyAsync parses back.
        await KvSetAsync(KvPolicy, System.Text.Encoding.UTF8.GetString(BackupJson.Serialize(fresh)), ct).ConfigureAwait(false);
        if (stored?.Etag != fresh.Etag)
        {
            _logger.LogInformation("Backup policy {Etag} applies", fresh.Etag);
        }

        return fresh;
    }

    /// <summary>
    /// Fills the in-memory status with what the index holds from a run that already happened, so the tray is
    /// not empty after a service restart and before the next run. It only replaces the initial status.
    /// </summary>
    private async Task SeedSnapshotAsync(CancellationToken ct)
    {
        BackupRunRow? lastRun;
        long? lastSuccess;
        BackupPolicyResponse? policy;
        try
        {
            await using (var db = _index.CreateContext())
            {
                lastRun = await db.Runs.AsNoTracking().OrderByDescending(r => r.started_ms).FirstOrDefaultAsync(ct).ConfigureAwait(false);
                // "ok" and "partial" both count as success, matching RefreshSnapshotAsync.
                lastSuccess = await db.Runs.AsNoTracking().Where(r => r.outcome == "ok" || r.outcome == "partial")
                    .MaxAsync(r => (long?)r.ended_ms, ct).ConfigureAwait(false);
            }

            policy = await StoredPolicyAsync(ct).ConfigureAwait(false);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            _logger.LogWarning("Backup status: the last run could not be read from the index (SQLite error {Code}); the next run sets it", ex.SqliteErrorCode);
            return;
        }

        var initial = BackupStatusSnapshot.Initial;
        var seeded = initial with
        {
            LastRunMs = lastRun?.started_ms, LastSuccessMs = lastSuccess, LastOutcome = lastRun?.outcome,
            Policy = policy is null ? null : PolicySummary(_policyCheck.Apply(policy.Policy)),
        };
        // Swaps only while the status is still the Initial instance. A run that already wrote a
        // fresher status is therefore never overwritten by older data read from the index.
        Interlocked.CompareExchange(ref _snapshot, seeded, initial);
    }

    private async Task<BackupPolicyResponse?> StoredPolicyAsync(CancellationToken ct)
    {
        if (await KvAsync(KvPolicy, ct).ConfigureAwait(false) is not { } json)
        {
            return null;
        }

        try
        {
            var stored = BackupJson.Deserialize<BackupPolicyResponse>(System.Text.Encoding.UTF8.GetBytes(json));
            // A kv row that parses into a policy without the policy body or the etag that names it is damage.
            return stored?.Etag is not null && BackupPolicyCheck.IsUsable(stored.Policy) ? stored : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // ---- closing the run ----------------------------------------------------

    private async Task FinishAsync(string runId, BackupRunKind kind, long started, string outcome, BackupRunContext run,
        BackupEffectivePolicy policy, CancellationToken ct)
    {
        var ended = NowMs;
        var report = new BackupRunReport
        {
            RunId = runId, Kind = kind == BackupRunKind.Reconcile ? "reconcile" : "run", StartedMs = started,
            EndedMs = ended, Outcome = outcome, FilesScanned = run.Counters.FilesScanned,
            FilesUploaded = run.Counters.FilesUploaded, BytesSent = run.Counters.BytesSent, Locked = run.Counters.Locked,
            Unreadable = run.Counters.Unreadable, HardLinked = run.Counters.HardLinked, Errors = run.Counters.Errors,
        };

        await _index.WriteAsync(async (db, token) =>
        {
            db.Runs.Add(new BackupRunRow
            {
                run_id = runId, kind = kind == BackupRunKind.Reconcile ? "reconcile" : "run", started_ms = started, ended_ms = ended, outcome = outcome,
                files_scanned = report.FilesScanned, files_uploaded = report.FilesUploaded, bytes_sent = report.BytesSent,
                locked = report.Locked, unreadable = report.Unreadable, hard_linked = report.HardLinked, errors = report.Errors,
            });
            await db.SaveChangesAsync(token).ConfigureAwait(false);
            // Keeps the 1000 newest runs by start time. A worked number: with 1,003 rows, the 3
            // oldest ids are deleted.
            var old = await db.Runs.OrderByDescending(r => r.started_ms).Skip(KeepRuns).Select(r => r.run_id).ToListAsync(token).ConfigureAwait(false);
            if (old.Count > 0)
            {
                await db.Runs.Where(r => old.Contains(r.run_id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
            }

            return 0;
        }, ct).ConfigureAwait(false);

        _outbox.Add(report);
        // A dormant stop means the server has no backup routes, so reports are not sent and stay
        // in the outbox.
        if (run.Stop != BackupTransferStop.Dormant)
        {
            await SendReportsAsync(run, ct).ConfigureAwait(false);
        }

        await RefreshSnapshotAsync(outcome, run.Stop, started, policy, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends the report outbox in up to five rounds. Acknowledged reports are removed; an answer without
    /// acknowledgements leaves the rest for a later run.
    /// </summary>
    private async Task SendReportsAsync(BackupRunContext run, CancellationToken ct)
    {
        // At most 5 rounds of 100, so up to 500 reports go per run. The rest wait for the next
        // run.
        for (var round = 0; round < 5; round++)
        {
            var reports = _outbox.Peek(100);
            if (reports.Count == 0)
            {
                return;
            }

            var reply = await _server.ReportsAsync(run.ServerIp, run.Session, new BackupReportsRequest { Reports = [.. reports] }, ct).ConfigureAwait(false);
            var ack = reply.Is(200) ? reply.Read<BackupReportsResponse>()?.Acked : null;
            // A null or empty acknowledgement ends sending. Peek would otherwise return the same
            // reports again.
            if (ack is not { Count: > 0 })
            {
                return;
            }

            _outbox.Remove(ack);
        }
    }

    /// <summary>
    /// The status the tray shows, built from the index and the last server answer and swapped in at once.
    /// </summary>
    private async Task RefreshSnapshotAsync(string outcome, BackupTransferStop stop, long started, BackupEffectivePolicy policy, CancellationToken ct)
    {
        await using var db = _index.CreateContext();
        var roots = await db.Roots.AsNoTracking().Where(r => r.state != "retired").OrderBy(r => r.created_ms).ThenBy(r => r.root_id)
            .ToListAsync(ct).ConfigureAwait(false);
        var active = roots.Count(r => r.state == "active");

        var entries = db.Entries.AsNoTracking().Where(e => !e.is_dir);
        var pendingCount = await entries.CountAsync(e => e.state == "pending" || e.state == "changing", ct).ConfigureAwait(false);
        // SumAsync over a nullable size gives null when nothing is pending, which becomes 0.
        var pendingBytes = await entries.Where(e => e.state == "pending" || e.state == "changing").SumAsync(e => (long?)e.size, ct).ConfigureAwait(false) ?? 0;
        var locked = await entries.CountAsync(e => e.state == "locked", ct).ConfigureAwait(false);
        // Hard-linked files are shown together with unreadable ones.
        var unreadable = await entries.CountAsync(e => e.state == "unreadable" || e.state == "hard_linked", ct).ConfigureAwait(false);
        var next = await NextTransferMsAsync(policy, ct).ConfigureAwait(false);
        // A failed run shows server_unreachable first; a quota or license stop comes next;
        // anything else is idle.
        var status = outcome == "failed" ? "server_unreachable"
            : stop == BackupTransferStop.QuotaExceeded ? "quota_exceeded"
            : stop == BackupTransferStop.NotLicensed ? "not_licensed" : "idle";

        // Only "ok" or "partial" move the last success time to now; other outcomes keep the
        // previous value.
        _snapshot = new BackupStatusSnapshot(status, started, (outcome == "ok" || outcome == "partial") ? NowMs : _snapshot.LastSuccessMs, pendingCount, pendingBytes, locked,
            unreadable, active, policy.RefusedRoots, outcome)
        {
            NextRunMs = next, Policy = PolicySummary(policy),
            RootList = roots.Select(TrayRoot).ToList(), QuotaBytes = _quota?.Bytes, QuotaUsedBytes = _quota?.Used,
            Cloud = _cloud is null ? null : new BackupTrayCloud { State = _cloud.State, LastReplicatedMs = _cloud.LastReplicatedMs, BacklogBytes = _cloud.BacklogBytes },
        };
    }

    /// <summary>When the next pass is due, from the last transfer, the push-back, and the interval the policy carries; null when unknown.</summary>
    private async Task<long?> NextTransferMsAsync(BackupEffectivePolicy policy, CancellationToken ct)
    {
        var last = await KvLongAsync(KvLastTransfer, ct).ConfigureAwait(false);
        var notBefore = await KvLongAsync(KvTransferNotBefore, ct).ConfigureAwait(false) ?? 0;
        // A worked number: last 10,000 and a 1 h interval give 3,610,000, or the push-back time if
        // that is later. With no last transfer, only a push-back time can be given.
        return last is null ? (notBefore > 0 ? notBefore : null)
            : Math.Max(last.Value + (long)policy.Interval.TotalMilliseconds, notBefore);
    }

    // ---- what the tray shows ------------------------------------------------

    /// <summary>The limits behind the device's own policy, for the tray's status payload.</summary>
    public static BackupTrayPolicy? PolicySummary(BackupEffectivePolicy? policy) => policy is null ? null : new BackupTrayPolicy
    {
        RestoreModes = [.. policy.RestoreModes], AllowUserPauseMaxMin = policy.AllowUserPauseMaxMin,
        AllowUserExclusions = policy.AllowUserExclusions, DeletedKeepDays = policy.DeletedKeepDays,
        AllowUserBackupNow = policy.AllowUserBackupNow,
    };

    /// <summary>The name a root is shown under: the folder's own name for a Known Folder, the path for the rest.</summary>
    public static string? DisplayName(BackupRootRow row)
    {
        var path = row?.local_path?.TrimEnd('\\', '/');
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // A known folder shows its last path segment; "C:\Users\a\Documents\" shows "Documents".
        // Text failing the 260-character display check gives null.
        var name = row!.kind == "known_folder" ? path[(path.LastIndexOfAny(['\\', '/']) + 1)..] : row.local_path!;
        return BackupPathRules.IsDisplayText(name, 260) ? name : null;
    }

    public static BackupTrayRoot TrayRoot(BackupRootRow row) => new()
    {
        RootId = row.root_id, DisplayName = row.policy_hint ?? row.kind, Kind = row.kind, State = row.state,
    };

    // ---- kv helpers ---------------------------------------------------------

    /// <summary>Records in the status why the device is not able to run right now.</summary>
    private BackupRunStatus NotReady(string state)
    {
        var snapshot = _snapshot;
        // A new snapshot is built only when the state actually changes.
        if (snapshot.State != state)
        {
            _snapshot = snapshot with { State = state };
        }

        return BackupRunStatus.NotReady;
    }

    private async Task<string?> KvAsync(string key, CancellationToken ct)
    {
        await using var db = _index.CreateContext();
        var row = await db.Kv.AsNoTracking().SingleOrDefaultAsync(k => k.key == key, ct).ConfigureAwait(false);
        return row?.value;
    }

    private async Task<long?> KvLongAsync(string key, CancellationToken ct)
        => await KvAsync(key, ct).ConfigureAwait(false) is { } v && long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    private Task KvSetAsync(string key, long value, CancellationToken ct)
        => KvSetAsync(key, value.ToString(CultureInfo.InvariantCulture), ct);

    private Task KvSetAsync(string key, string value, CancellationToken ct)
    {
        return _index.WriteAsync(async (db, token) =>
        {
            var row = await db.Kv.SingleOrDefaultAsync(k => k.key == key, token).ConfigureAwait(false);
            if (row is null)
            {
                db.Kv.Add(new BackupIndexKv { key = key, value = value, updated_ms = NowMs });
            }
            else
            {
                row.value = value;
                row.updated_ms = NowMs;
            }

            await db.SaveChangesAsync(token).ConfigureAwait(false);
            return 0;
        }, ct);
    }
}
