/*
 * Runs restores of backed-up file revisions through a queue of persisted restore rows. QueueAsync
 * adds a queued row within per-requester and global caps and kicks the restore job.
 * RunQueuedAsync, under a single non-waiting lock, marks interrupted rows failed once, requeues
 * waiting_owner rows whose owner has a session, and then takes queued rows oldest first: it
 * connects, downloads the manifest's chunks into a staging .part file checked chunk by chunk and
 * as a whole, and hands the file to one of three writers. Every state change goes through
 * SetAsync, which persists it and republishes the tray shape in _current.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Timing;

namespace Patch.Management.Client.Backup.Restore;

/// <summary>Queues restores, fetches the chunks, verifies, and writes each file.</summary>
public sealed class BackupRestoreEngine
{
    /// <summary>
    /// 256 MiB of headroom: a 1 GiB file needs at least 1.25 GiB free in staging unless proven
    /// content is already staged there.
    /// </summary>
    public const long StagingReserveBytes = 256 * 1024 * 1024;
    /// <summary>
    /// Open means queued, downloading, fetching or writing, so waiting_owner rows count toward
    /// neither cap; the per-requester count compares SIDs case-insensitively. KeepRestores is how
    /// many of the newest done or failed rows survive pruning in QueueAsync.
    /// </summary>
    public const int MaxOpenPerRequester = 32, MaxOpen = 128, KeepRestores = 500;
    /// <summary>
    /// Subfolder of the index folder that holds one &lt;restore_id&gt;.part file per restore.
    /// </summary>
    public const string StagingFolder = "staging";

    /// <summary>
    /// Measured from created_ms and checked only when the row is picked from the queue, for rows
    /// without an operator_restore_id.
    /// </summary>
    public static readonly TimeSpan QueuedLifetime = TimeSpan.FromHours(24);
    /// <summary>
    /// Applies to operator rows in the queue and to every waiting_owner row, whatever its origin.
    /// </summary>
    public static readonly TimeSpan OperatorLifetime = TimeSpan.FromDays(14);
    /// <summary>
    /// Budget for all cold-chunk (202) waits of one download, summed across its chunks rather than
    /// reset for each chunk.
    /// </summary>
    public static readonly TimeSpan MaxFetchWait = TimeSpan.FromHours(2);
    /// <summary>
    /// MinWait and the two step caps bound each single delay through Clamp.
    /// </summary>
    public static readonly TimeSpan MinWait = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxFetchStep = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan MaxBusyStep = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Both counters are kept per chunk inside FetchChunkAsync, so each chunk starts with fresh
    /// allowances.
    /// </summary>
    public const int MaxBusyWaits = 20, MaxTransportRetries = 3;

    private readonly BackupCoordinator _coordinator;
    private readonly BackupIndexStore _index;
    private readonly BackupServerClient _server;
    private readonly IBackupFileSystem _fs;
    private readonly IBackupHost _host;
    private readonly IBackupRestoreWriter _writer;
    private readonly IBackupStagingSpace _space;
    private readonly IFolderSecurity _security;
    private readonly BackupLanThrottle _throttle;
    private readonly IJobKicks _kicks;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupRestoreEngine> _logger;
    /// <summary>
    /// Injectable delay; the default routes Task.Delay through the TimeProvider so waits follow the
    /// same clock as NowMs.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Optional; when absent, waiting_owner rows are never requeued and operator restores that are
    /// not machine restores always stop at waiting_owner.
    /// </summary>
    private readonly IBackupSessionFinder? _sessions;
    /// <summary>
    /// Optional; without it machine restores end as not_authorized before any download.
    /// </summary>
    private readonly IBackupRestoreWriter? _machineWriter;
    /// <summary>
    /// Single run lock taken with a zero timeout, so a second RunQueuedAsync returns at once
    /// instead of queueing behind the first.
    /// </summary>
    private readonly SemaphoreSlim _run = new(1, 1);
    /// <summary>
    /// Transport retry delays for chunk fetches start from 5 seconds and are capped at 2 minutes;
    /// the growth itself comes from Backoff.Next.
    /// </summary>
    private readonly Backoff _transportBackoff = new(TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(2));
    /// <summary>
    /// Volatile because the status RPC reads it from other threads; QueueAsync and every SetAsync
    /// replace it with the tray shape of the row they last touched.
    /// </summary>
    private volatile BackupTrayRestore? _current;
    /// <summary>
    /// Read and written only while _run is held, so recovery runs once per engine instance and only
    /// after the index is available.
    /// </summary>
    private bool _recovered;

    public BackupRestoreEngine(BackupCoordinator coordinator, BackupIndexStore index,
        BackupServerClient server, IBackupFileSystem fs, IBackupHost host, IBackupRestoreWriter writer,
        IBackupStagingSpace space, IFolderSecurity security, BackupLanThrottle throttle,
        IJobKicks? kicks, TimeProvider time, ILogger<BackupRestoreEngine> logger,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        IBackupSessionFinder? sessions = null, IBackupRestoreWriter? machineWriter = null)
    {
        // The two optional collaborators are kept as given, possibly null; every other dependency
        // is required except kicks and delay.
        _sessions = sessions;
        _machineWriter = machineWriter;
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _fs = fs ?? throw new ArgumentNullException(nameof(fs));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _space = space ?? throw new ArgumentNullException(nameof(space));
        _security = security ?? throw new ArgumentNullException(nameof(security));
        _throttle = throttle ?? throw new ArgumentNullException(nameof(throttle));
        // A missing job-kick service is replaced by a do-nothing instance so QueueAsync can always
        // call it.
        _kicks = kicks ?? NullJobKicks.Instance;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _delay = delay ?? ((wait, ct) => Task.Delay(wait, _time, ct));
    }

    /// <summary>The running restore's external shape, or null when none runs; read by the status RPC.</summary>
    public BackupTrayRestore? Current => _current;

    /// <summary>The staging folder path.</summary>
    public string Staging => Path.Combine(_index.Folder, StagingFolder);

    /// <summary>
    /// Unix milliseconds, the unit of created_ms and updated_ms and of every lifetime comparison
    /// here.
    /// </summary>
    private long NowMs => _time.GetUtcNow().ToUnixTimeMilliseconds();

    // ---- queueing ----

    /// <summary>Queues a ticket verified on the server when a backup RPC's session screen holds.</summary>
    public async Task<(string Status, BackupRestoreRow? Row)> QueueAsync(
        BackupRestoreTicket ticket, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // The cap check, the insert and the pruning all run in one WriteAsync callback; a null
        // result means a cap was hit.
        var row = await _index.WriteAsync(async (db, token) =>
        {
            // Only the requester SIDs of open rows are loaded; both caps are then counted in
            // memory.
            var open = await db.Restores.AsNoTracking()
                .Where(r => r.state == "queued" || r.state == "downloading"
                         || r.state == "fetching" || r.state == "writing")
                .Select(r => r.requested_by_sid).ToListAsync(token);
            // For example, 128 open rows in total, or 32 open rows of the same SID, returns null
            // and the caller answers busy with no row.
            if (open.Count >= MaxOpen
                || open.Count(s => string.Equals(s, ticket.RequesterSid,
                    StringComparison.OrdinalIgnoreCase)) >= MaxOpenPerRequester)
                return null!;
            var now = NowMs;
            // restore_id is a new hyphenated GUID; its first eight characters later name the
            // machine restore folder.
            var fresh = new BackupRestoreRow
            {
                restore_id = Guid.NewGuid().ToString("D"),
                revision_id = ticket.RevisionId, file_id = ticket.FileId, root_id = ticket.RootId,
                mode = ticket.Mode, requested_by_sid = ticket.RequesterSid,
                session_id = ticket.SessionId, requested_admin = ticket.Administrator,
                state = "queued", created_ms = now, updated_ms = now,
            };
            db.Restores.Add(fresh);
            // Saved before pruning; the new row is queued, so the pruning query cannot select it.
            await db.SaveChangesAsync(token);
            // Finished rows newest first, skipping the newest 500: with 503 finished rows the
            // three oldest are deleted. Their staging files are not touched here.
            var old = await db.Restores.AsNoTracking()
                .Where(r => r.state == "done" || r.state == "failed")
                .OrderByDescending(r => r.created_ms).Skip(KeepRestores)
                .Select(r => r.restore_id).ToListAsync(token);
            if (old.Count > 0)
                await db.Restores.Where(r => old.Contains(r.restore_id)).ExecuteDeleteAsync(token);
            return fresh;
        }, ct);
        if (row == null) return ("busy", null);
        // The new row becomes the published tray shape before any run picks it up.
        _current = Tray(row);
        _logger.LogInformation("Backup restore {RestoreId} queued: revision {RevisionId} of root {RootId}, mode {Mode}",
            row.restore_id, row.revision_id, row.root_id, row.mode);
        // Asks the job scheduler to run the restore job soon; the answer does not wait for the
        // restore itself.
        await _kicks.RequestAsync(ClientTimings.BackupRestoreJob, "restore requested");
        return ("accepted", row);
    }

    /// <summary>The stored row for one restore id, for the status RPC.</summary>
    public async Task<BackupRestoreRow?> FindAsync(string restoreId, CancellationToken ct)
    {
        // An unavailable index gives the same null answer as an unknown restore id.
        if (!await _coordinator.EnsureIndexAsync(ct)) return null;
        await using var db = _index.CreateContext();
        return await db.Restores.AsNoTracking().SingleOrDefaultAsync(r => r.restore_id == restoreId, ct);
    }

    /// <summary>The tray shape of one restore row.</summary>
    public static BackupTrayRestore? Tray(BackupRestoreRow? row) => row == null ? null : new BackupTrayRestore
    {
        RestoreId = row.restore_id, State = row.state, Mode = row.mode,
        BytesDone = row.bytes_done, BytesTotal = row.bytes_total, Error = row.error_code,
    };

    /// <summary>The tray shape with the operator-only detail; the RPC shows it only to an administrator.</summary>
    public static BackupTrayRestore? TrayDetail(BackupRestoreRow? row)
    {
        // Tray returns null for a null row, so a non-null tray below means row is non-null.
        var tray = Tray(row);
        if (tray == null) return null;
        tray.FinalName = row!.final_name;
        tray.TargetPath = row.target_path;
        tray.ConflictName = row.conflict_name;
        // Null until the restore is done; then true exactly when the writer reported a conflict
        // name.
        tray.ConflictKept = row.state == "done" ? row.conflict_name != null : null;
        tray.OperatorRestoreId = row.operator_restore_id;
        return tray;
    }

    // ---- running ----

    /// <summary>Runs queued restores in order after requeueing waiting_owner ones; one at a time on the single run lock.</summary>
    public async Task RunQueuedAsync(CancellationToken ct)
    {
        // If another call holds the lock this returns false at once and the call does nothing; an
        // already cancelled token throws instead.
        if (!await _run.WaitAsync(0, ct)) return;
        try
        {
            // Returning inside the try still releases the lock in the finally block.
            if (!await _coordinator.EnsureIndexAsync(ct)) return;
            // The flag is set only after RecoverAsync completes, so a recovery that throws is
            // tried again on the next run.
            if (!_recovered)
            {
                await RecoverAsync(ct);
                _recovered = true;
            }
            // Requeued rows rejoin the queue in created order before the first row is selected.
            await RequeueWaitingAsync(ct);
            while (true)
            {
                // Cancellation is checked between restores as well as inside the long operations.
                ct.ThrowIfCancellationRequested();
                BackupRestoreRow? row;
                {
                    // The scoped block disposes the context before the restore starts, so no
                    // context stays open across downloads.
                    await using var db = _index.CreateContext();
                    // Oldest first; restore_id breaks ties between rows created in the same
                    // millisecond.
                    row = await db.Restores.AsNoTracking().Where(r => r.state == "queued")
                        .OrderBy(r => r.created_ms).ThenBy(r => r.restore_id)
                        .FirstOrDefaultAsync(ct);
                }
                if (row == null) return;
                // For example, a non-operator row created at 10:00 fails as expired when picked
                // after 10:00 the next day; an operator row lasts 14 days.
                var lifetime = row.operator_restore_id == null ? QueuedLifetime : OperatorLifetime;
                if (row.created_ms + (long)lifetime.TotalMilliseconds < NowMs)
                {
                    await FailAsync(row, "expired", ct);
                    DeleteStaging(row.restore_id);
                    // An expired row does not need a connection, so the loop moves straight on to
                    // the next queued row.
                    continue;
                }
                // A connection is made for each row; a refusal ends this run and leaves the row
                // queued for the next kick.
                var (connection, refusal) = await _coordinator.ConnectAsync(ct);
                if (connection == null)
                {
                    _logger.LogInformation("Backup restores wait: {Refusal}", refusal);
                    return;
                }
                // The connection is disposed after each restore, including when RestoreAsync
                // throws.
                using (connection)
                    await RestoreAsync(row, connection, ct);
            }
        }
        finally
        {
            // Released on every exit path, including the early returns and cancellation.
            _run.Release();
        }
    }

    /// <summary>Moves waiting_owner rows whose local owner has logged on back to queued.</summary>
    private async Task RequeueWaitingAsync(CancellationToken ct)
    {
        List<BackupRestoreRow> waiting;
        {
            await using var db = _index.CreateContext();
            // A snapshot is read first; each change then goes through SetAsync on its own context.
            waiting = await db.Restores.AsNoTracking().Where(r => r.state == "waiting_owner")
                .OrderBy(r => r.created_ms).ToListAsync(ct);
        }
        foreach (var row in waiting)
        {
            // Expired waiting rows fail and lose their staging file instead of being requeued.
            if (row.created_ms + (long)OperatorLifetime.TotalMilliseconds < NowMs)
            {
                await FailAsync(row, "expired", ct);
                DeleteStaging(row.restore_id);
                continue;
            }
            // Only the state changes; the session id is resolved again in RestoreCoreAsync when
            // the row runs.
            if (_sessions?.SessionOf(row.requested_by_sid) != null)
                await SetAsync(row, static r => r.state = "queued", ct);
        }
    }

    /// <summary>Marks interrupted restores failed and deletes their staging files.</summary>
    private async Task RecoverAsync(CancellationToken ct)
    {
        // At this point no restore of this engine has run, so rows in these in-progress states are
        // left from an interrupted earlier run; waiting_owner is excluded so its staged content
        // survives.
        var failed = await _index.WriteAsync(async (db, token) =>
        {
            var rows = await db.Restores
                .Where(r => r.state == "downloading" || r.state == "fetching" || r.state == "writing")
                .ToListAsync(token);
            foreach (var row in rows)
            {
                row.state = "failed";
                row.error_code = "interrupted";
                row.updated_ms = NowMs;
            }
            await db.SaveChangesAsync(token);
            return rows.Select(r => r.restore_id).ToList();
        }, ct);
        // Staging files are deleted only after the failed states are committed.
        foreach (var id in failed) DeleteStaging(id);
    }

    // ---- one restore ----

    private async Task RestoreAsync(BackupRestoreRow row, BackupConnection connection, CancellationToken ct)
    {
        // Same path that DeleteStaging removes and that StagedAsync checks for reusable content.
        var stagingPath = Path.Combine(Staging, row.restore_id + ".part");
        // Only the waiting_owner outcome keeps the staging file; every other exit deletes it in
        // finally.
        var keepStaging = false;
        try
        {
            // Set before the manifest is fetched, even when staged content is later reused.
            await SetAsync(row, static r => r.state = "downloading", ct);
            var (error, written) = await RestoreCoreAsync(row, connection, stagingPath, ct);
            // waiting_owner is not a failure: the row leaves the queue until RequeueWaitingAsync
            // finds the owner's session.
            if (error == "waiting_owner")
            {
                keepStaging = true;  //The proven content stays for the wake-up
                // CancellationToken.None here and below makes sure the final state is stored even
                // if ct was cancelled during the restore.
                await SetAsync(row, static r => r.state = "waiting_owner", CancellationToken.None);
                _logger.LogInformation("Backup restore {RestoreId} waits for the owner of root {RootId} to log on",
                    row.restore_id, row.root_id);
                return;
            }
            if (error != null)
            {
                // Error codes from RestoreCoreAsync, such as not_found or hash_mismatch, become
                // the row's error_code.
                await FailAsync(row, error, CancellationToken.None);
                return;
            }
            await SetAsync(row, r =>
            {
                r.state = "done";
                r.error_code = null;
                r.final_name = written?.FinalName;
                r.target_path = written?.TargetPath;
                r.conflict_name = written?.ConflictName;
            }, CancellationToken.None);
            _logger.LogInformation("Backup restore {RestoreId} done: {Bytes} bytes, mode {Mode}",
                row.restore_id, row.bytes_total, row.mode);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The row keeps its in-progress state; the finally block still deletes the staging
            // file.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or DbUpdateException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only the exception type is logged, not its message.
            _logger.LogWarning("Backup restore {RestoreId} failed: {Type}",
                row.restore_id, exception.GetType().Name);
            await FailAsync(row, "write_failed", CancellationToken.None);
        }
        catch (Exception unexpected) when (!ct.IsCancellationRequested)
        {
            //One restore must never take the single run lock down with it; the row records the failure for the shell
            _logger.LogError("Backup restore {RestoreId} failed on an unexpected {Type}",
                row.restore_id, unexpected.GetType().Name);
            // The failure is recorded and the loop in RunQueuedAsync goes on to the next queued
            // row.
            await FailAsync(row, "write_failed", CancellationToken.None);
        }
        finally
        {
            // Runs after every outcome, including cancellation, unless the row now waits for its
            // owner.
            if (!keepStaging) DeleteStaging(row.restore_id);
        }
    }

    /// <summary>
    /// Returns either an error code for the row or the writer's result, never both.
    /// </summary>
    private async Task<(string? Error, BackupRestoreWriteResult? Written)> RestoreCoreAsync(
        BackupRestoreRow row, BackupConnection connection, string stagingPath, CancellationToken ct)
    {
        var reply = await _server.ManifestAsync(connection.ServerIp, connection.Session, row.revision_id, ct);
        // Any non-200 manifest answer is mapped by Classify to one error code.
        if (!reply.Is(200)) return (Classify(reply), null);
        var manifest = reply.Read<BackupRevisionManifestResponse>();
        // The manifest must match the row and be internally consistent before it is used.
        if (!Usable(manifest, row)) return ("invalid_manifest", null);

        BackupRootRow? root;
        BackupEntryRow? entry;
        {
            await using var db = _index.CreateContext();
            root = await db.Roots.AsNoTracking().SingleOrDefaultAsync(r => r.root_id == row.root_id, ct);
            // The entry is found by the manifest's FileId, which Usable has already matched
            // against row.file_id when that is set.
            entry = await EntryOfAsync(db, row.root_id, manifest!.FileId, ct);
        }
        if (root == null) return ("not_found", null);
        // The scope check uses the stored requester SID and admin flag, not the current caller.
        if (!BackupRestoreScope.Allows(root, row.requested_by_sid, row.requested_admin))
            return ("not_authorized", null);
        var operatorRestore = row.operator_restore_id != null;
        // An operator restore of a root whose kind is fixed is a machine restore; it may not
        // replace and needs the machine writer.
        var machine = operatorRestore && root.kind == "fixed";
        var replace = row.mode == "replace";
        if (machine && (replace || _machineWriter == null)) return ("not_authorized", null);
        // Captured once so the folder stamp and the writer see the same local time.
        var localTime = _time.GetLocalNow().DateTime;

        string? basePath;
        if (machine)
        {
            basePath = null;  //the elevated child pins the path; the machine modes never replace or path-restore
        }
        else if (replace)
        {
            // Replace writes into the root's own folder, so the root must still probe
            // successfully; a missing local_path counts as unavailable.
            var probe = root.local_path == null
                ? BackupRootProbe.Fail("missing") : _fs.ProbeRoot(root.local_path);
            if (probe.Error != null) return ("root_unavailable", null);
            basePath = probe.FinalPath;
        }
        else
        {
            // Copy modes write under the requester's profile, matched by SID case-insensitively.
            var forLogon = _host.Profiles().FirstOrDefault(p => string.Equals(p.Sid, row.requested_by_sid,
                StringComparison.OrdinalIgnoreCase));
            if (forLogon == null || !_fs.TryNormalizeRoot(forLogon.ProfilePath, out var profileRoot))
                return ("no_profile", null);
            basePath = profileRoot;
        }

        // The staging folder is created or checked under folder security before any file is placed
        // in it.
        if (!ProtectedFolders.TryEnsureChild(_security, Staging, out var reason))
        {
            _logger.LogWarning("Backup restore staging folder is not usable: {Reason}", reason);
            return ("write_failed", null);
        }

        // Reuse is tried only for operator restores; the short-circuit skips hashing for all
        // others.
        var staged = operatorRestore && await StagedAsync(stagingPath, manifest!, ct);
        if (!staged)
        {
            // A null free-space answer is treated as unknown and does not block the restore.
            var free = _space.FreeBytes(Staging);
            if (free != null && free.Value < manifest!.Size + StagingReserveBytes)
                return ("staging_full", null);
        }
        // Progress totals and the resolved file and entry ids are stored before the download
        // starts.
        await SetAsync(row, r =>
        {
            r.bytes_total = manifest.Size;
            r.bytes_done = staged ? manifest.Size : 0;  //proven content already in staging shows reused
            r.file_id = manifest.FileId;
            r.entry_id = entry?.entry_id;
        }, ct);

        if (!staged)
        {
            // Any download error ends the restore; the finally block in RestoreAsync removes the
            // partial file.
            var error = await DownloadAsync(row, manifest!, connection, stagingPath, ct);
            if (error != null) return (error, null);
        }

        //Resolved now, when the owner might have logged on since the fetch
        var originalSession = row.session_id;
        // The session is resolved after the download so an owner who logged on meanwhile is picked
        // up; without a live session the proven staging file is kept for later.
        if (operatorRestore && !machine)
        {
            var liveSession = _sessions?.SessionOf(row.requested_by_sid);
            if (liveSession is int live) originalSession = live;
            else return ("waiting_owner", null);
        }
        // The licence is checked again after the download and just before anything is written.
        if (!_coordinator.Licensed) return ("not_licensed", null);
        // From here the writer owns the staging file's content.
        await SetAsync(row, static r => r.state = "writing", ct);
        var write = new BackupRestoreWrite
        {
            RestoreId = row.restore_id,
            SessionId = originalSession,
            RequesterSid = row.requested_by_sid,
            Elevated = row.requested_admin && row.operator_restore_id == null,
            Mode = row.mode,
            BasePath = basePath,
            StagingPath = stagingPath,
            Size = manifest!.Size,
            MtimeTicks = DateTimeOffset.FromUnixTimeMilliseconds(manifest.MtimeMs).UtcDateTime.ToFileTimeUtc(),
            LocalTime = localTime,
        };
        BackupRestoreWriteResult written;
        if (machine)
        {
            // Machine restores land in a folder named by the local stamp, a space and the first
            // eight characters of the restore id.
            var named = BackupRestoreNames.Stamp(localTime) + " " + row.restore_id[..8];
            written = await _machineWriter!.WriteAsync(write with
            {
                Segments = [named, .. RelOf(entry, manifest).Split('\\')],
            }, ct);
        }
        else if (replace)
        {
            //Matching live names serialize against backup finalization under the shared run lock
            written = await _coordinator.WithRunLockAsync(
                wt => WriteInPlaceAsync(root, manifest, connection, write, wt), ct);
        }
        else
        {
            // Copy restores land under the profile in "Restored (Backup)", a stamp folder, then
            // the file's relative path split on backslashes.
            written = await _writer.WriteAsync(write with
            {
                Segments = ["Restored (Backup)", BackupRestoreNames.Stamp(localTime),
                    .. RelOf(entry, manifest).Split('\\')],
            }, ct);
        }
        // A writer error ends the restore with that code; a kept conflict copy still counts as
        // done.
        if (written.Error != null) return (written.Error, null);
        if (written.ConflictKept)
            _logger.LogInformation("Backup restore {RestoreId} kept the changed file in place as a conflict copy", row.restore_id);
        return (null, written);
    }

    /// <summary>True when the staging file already holds the manifest's whole, proven content.</summary>
    private static async Task<bool> StagedAsync(string stagingPath, BackupRevisionManifestResponse manifest,
        CancellationToken ct)
    {
        try
        {
            // A missing file or a length different from the manifest size fails fast, before any
            // hashing.
            if (!File.Exists(stagingPath)) return false;
            await using var file = new FileStream(stagingPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                81920, FileOptions.SequentialScan);
            if (file.Length != manifest.Size) return false;
            // The whole file is hashed and compared as lowercase hex with the manifest hash; IO or
            // access errors mean a fresh download.
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)) == manifest.Sha256;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Replaces the live file and registers the restored content in the index.</summary>
    private async Task<BackupRestoreWriteResult> WriteInPlaceAsync(BackupRootRow root,
        BackupRevisionManifestResponse manifest, BackupConnection connection, BackupRestoreWrite write,
        CancellationToken ct)
    {
        BackupEntryRow? entry;
        {
            // The entry is read again here, inside the shared run lock, so it reflects any backup
            // that finished meanwhile.
            await using var db = _index.CreateContext();
            entry = await EntryOfAsync(db, root.root_id, manifest.FileId, ct);
        }
        var rel = RelOf(entry, manifest);
        var segments = rel.Split('\\');
        BackupFileMeta? synced = null;
        // The synced metadata goes to the writer only when the entry is synced at the same
        // relative path and all three synced fields are set.
        if (entry is { synced_size: long syncedSize, synced_mtime_ticks: long syncedMtime, synced_attrs: int syncedAttrs }
            && entry.state == "synced" && entry.rel_path == rel)
            synced = new BackupFileMeta(syncedSize, syncedMtime, entry.ctime_ticks, syncedAttrs, null);
        var current = false;
        if (entry != null && entry.state != "absent" && entry.rel_path == rel)
        {
            // The restored revision counts as current when it is the first item of the server's
            // revision list for the file.
            var revisions = await _server.FileRevisionsAsync(connection.ServerIp, connection.Session,
                manifest.FileId, "0", ct);
            // A failed or empty revision answer leaves current false, so the entry is registered
            // as pending.
            var items = revisions.Is(200) ? revisions.Read<BackupRevisionsResponse>()?.Items : null;
            current = items != null && items.Count > 0 && items[0].RevisionId == manifest.RevisionId;
        }
        // The writer gets the relative path split into segments under the probed root path.
        var written = await _writer.WriteAsync(write with { Segments = segments, SyncedMeta = synced }, ct);
        if (written.Error == null && written.Meta != null)
            await PreRegisterAsync(root, segments, manifest, written.Meta, current, ct);
        return written;
    }

    /// <summary>
    /// Picks the file entry with the lowest entry_id among those carrying this server file id;
    /// directories never match.
    /// </summary>
    private static Task<BackupEntryRow?> EntryOfAsync(BackupIndexContext db, string rootId, long fileId,
        CancellationToken ct)
        => db.Entries.AsNoTracking()
            .Where(e => e.root_id == rootId && !e.is_dir && e.server_file_id == fileId)
            .OrderBy(e => e.entry_id).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Prefers the entry's relative path when it passes the path rules, else the manifest path;
    /// both are backslash-separated.
    /// </summary>
    private static string RelOf(BackupEntryRow? entry, BackupRevisionManifestResponse manifest)
        => entry == null || !BackupPathRules.TryValidate(entry.rel_path, out _) ? manifest.Path : entry.rel_path;

    /// <summary>Fetches every chunk, hashes each in memory, and appends it; nothing lands until the whole hash checks out.</summary>
    private async Task<string?> DownloadAsync(BackupRestoreRow row, BackupRevisionManifestResponse manifest,
        BackupConnection connection, string stagingPath, CancellationToken ct)
    {
        DeleteStaging(row.restore_id);     //A leftover partial is simply replaced
        // A missing policy means a LAN cap of 0; a null bucket means no throttling.
        var policy = await _coordinator.EffectivePolicyAsync(ct);
        var bucket = _throttle.For(policy?.LanCapKbps ?? 0);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew throws if the file still exists, for example when the delete above failed;
        // that IOException ends the restore as write_failed.
        await using var file = new FileStream(stagingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            81920, FileOptions.WriteThrough);
        var done = 0L;
        // One wait total per download, shared with FetchChunkAsync through the getter and adder
        // closures.
        var fetchWaited = TimeSpan.Zero;
        // Usable already proved the indexes run 0 to n-1, so this writes the file in order.
        foreach (var chunk in manifest.Chunks.OrderBy(c => c.I))
        {
            var (data, error) = await FetchChunkAsync(row, manifest.RevisionId, chunk.I, connection,
                () => fetchWaited, w => fetchWaited += w, ct);
            if (error != null) return error;
            // Each chunk's length and SHA-256 are checked before it is written, so a bad chunk
            // never reaches the file.
            if (data.Length != chunk.Len
                || Convert.ToHexStringLower(SHA256.HashData(data)) != chunk.Sha256)
                return "hash_mismatch";
            if (bucket != null) await bucket.TakeAsync(data.Length, ct);
            await file.WriteAsync(data, ct);
            // The incremental hash covers exactly the bytes written, for the whole-file check
            // below.
            hash.AppendData(data);
            done += data.Length;
            // Copied to a local so the closure stores this chunk's progress.
            var progress = done;
            // Progress is persisted after every chunk; a row left in fetching by a cold-chunk wait
            // returns to downloading.
            await SetAsync(row, r =>
            {
                r.bytes_done = progress;
                if (r.state == "fetching") r.state = "downloading";
            }, ct);
        }
        // Flushed to disk before the final check so verified content is durable.
        file.Flush(true);
        // A zero-size file has no chunks and passes only if the hash of no data equals the
        // manifest hash.
        if (done != manifest.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != manifest.Sha256)
            return "hash_mismatch";
        return null;
    }

    /// <summary>One chunk, waiting out busy and cold-chunk answers within each its own budget.</summary>
    private async Task<(byte[] Data, string? Error)> FetchChunkAsync(BackupRestoreRow row, long revisionId,
        int i, BackupConnection connection, Func<TimeSpan> fetchWaited, Action<TimeSpan> addFetchWait, CancellationToken ct)
    {
        // Transport failures and busy answers are counted separately for this chunk only.
        var transport = 0;
        var busy = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Checked on every attempt, so a lost licence stops the download at the next chunk or
            // retry.
            if (!_coordinator.Licensed) return (null!, "not_licensed");
            var reply = await _server.RevisionChunkAsync(connection.ServerIp, connection.Session, revisionId, i, ct);
            if (reply.Failed)
            {
                // The fourth transport failure gives server_unreachable; the first three each wait
                // a backoff delay.
                if (++transport > MaxTransportRetries) return (null!, "server_unreachable");
                await _delay(_transportBackoff.Next(transport, Random.Shared), ct);
                continue;
            }
            if (reply.Is(200)) return (reply.Body, null);
            if (reply.Is(202))
            {
                // The larger of the Retry-After header and the body's seconds wins: header 20 s
                // and body 90 s gives 90 s, then clamped to 1 s to 15 min.
                var wait = reply.RetryAfter ?? TimeSpan.Zero;
                var body = reply.Read<BackupFetchingResponse>();
                if (body?.RetryAfterS is > 0 && TimeSpan.FromSeconds(body.RetryAfterS) > wait)
                    wait = TimeSpan.FromSeconds(body.RetryAfterS);
                var step = Clamp(wait, MinWait, MaxFetchStep);
                // The unjittered step is charged to the budget: 1 h 55 min already waited plus a
                // 10 min step exceeds 2 h, so the fetch times out.
                if (fetchWaited() + step > MaxFetchWait) return (null!, "fetch_timeout");
                addFetchWait(step);
                // Marks the row as waiting for the server to prepare the chunk; DownloadAsync sets
                // it back after the next chunk.
                await SetAsync(row, r => r.state = "fetching", ct);
                await _delay(Jitter.Spread(step, 0.1, null), ct);
                continue;
            }
            // Busy answers are retried only when the reply kind is Sealed or Decoy; the delay
            // defaults to 30 s and is capped at 5 min before jitter.
            if (reply.Status is 429 or 503 && reply.Kind is BackupAnswerKind.Sealed or BackupAnswerKind.Decoy)
            {
                // The 21st busy answer for one chunk gives server_busy.
                if (++busy > MaxBusyWaits) return (null!, "server_busy");
                await _delay(Jitter.Spread(Clamp(reply.RetryAfter ?? TimeSpan.FromSeconds(30),
                    MinWait, MaxBusyStep), 0.2, null), ct);
                continue;
            }
            // Any other answer ends the download with the code Classify assigns.
            return (null!, Classify(reply));
        }
    }

    private static string Classify(BackupLanReply reply)
    {
        // Order matters: transport failure first, then any non-Sealed answer, before status codes
        // are looked at; a 403 with another error falls through to server_unreachable.
        if (reply.Failed) return "server_unreachable";
        if (reply.Kind != BackupAnswerKind.Sealed) return "backup_unavailable";
        if (reply.Status == 404) return "not_found";
        if (reply.Status is 429 or 503) return "server_busy";
        if (reply.Status == 403 && reply.Error == "not_licensed") return "not_licensed";
        return "server_unreachable";
    }

    /// <summary>Checks a manifest against its restore row before any chunk is fetched.</summary>
    internal static bool Usable(BackupRevisionManifestResponse? manifest, BackupRestoreRow row)
    {
        // The manifest must name the same revision and root as the row, and the same file when the
        // row already has one.
        if (manifest == null || manifest.RevisionId != row.revision_id || manifest.RootId != row.root_id)
            return false;
        if (row.file_id is { } file && manifest.FileId != file) return false;
        if (!BackupPathRules.TryValidate(manifest.Path, out _)) return false;
        // Chunks must be exactly 4 MiB, and the size is limited to 0 through 16 GiB.
        if (manifest.ChunkBytes != 4 * 1024 * 1024
            || manifest.Size < 0 || manifest.Size > 16L * 1024 * 1024 * 1024) return false;
        // The whole-file hash must be 64 lowercase hex characters, matching the lowercase hex
        // compared in StagedAsync and DownloadAsync.
        if (manifest.Sha256 == null || manifest.Sha256.Length != 64
            || !manifest.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f')) return false;
        // Keeps the FILETIME conversion in RestoreCoreAsync in range: the lower bound is the start
        // of 1601 in Unix milliseconds, the upper the end of year 9999.
        if (manifest.MtimeMs is < -11644473600000L or > 253402300799999L) return false;
        if (manifest.Chunks == null || manifest.Chunks.Any(c => c == null)) return false;
        // Ceiling division: a 10 MiB file needs 3 chunks, an 8 MiB file 2, and an empty file none.
        long expected = manifest.Size == 0
            ? 0 : (manifest.Size + manifest.ChunkBytes - 1) / manifest.ChunkBytes;
        if (manifest.Chunks.Count != expected) return false;
        var chunks = manifest.Chunks.OrderBy(c => c.I).ToList();
        for (int i = 0; i < chunks.Count; ++i)
        {
            // Every chunk but the last is full size; for 10 MiB the last is 10 − 2 × 4 = 2 MiB.
            var size = i < chunks.Count - 1
                ? manifest.ChunkBytes : manifest.Size - (long)(chunks.Count - 1) * manifest.ChunkBytes;
            // Indexes must run 0, 1, 2 in order, so duplicates or gaps fail; chunk hashes are
            // checked only for length here.
            if (chunks[i].I != i || chunks[i].Len != size || chunks[i].Sha256 is not { Length: 64 })
                return false;
        }
        return true;
    }

    private async Task PreRegisterAsync(BackupRootRow root, string[] segments, BackupRevisionManifestResponse manifest,
        BackupFileMeta meta, bool current, CancellationToken ct)
    {
        // Walks the segments from the root (parent id 0), creating missing directory rows, then
        // upserts the file row at the last segment.
        await _index.WriteAsync(async (db, token) =>
        {
            long parent = 0;
            var rel = "";
            for (int i = 0; i < segments.Length; ++i)
            {
                var name = segments[i];
                // Rows are looked up by the file system's name key, not the raw name.
                var key = _fs.NameKey(name);
                rel = rel.Length == 0 ? name : rel + "\\" + name;
                var last = i == segments.Length - 1;
                var row = await db.Entries.SingleOrDefaultAsync(
                    e => e.root_id == root.root_id && e.parent_id == parent && e.name_key == key, token);
                if (!last)
                {
                    if (row == null)
                    {
                        //A missing ancestor is registered as an empty directory
                        row = new BackupEntryRow { root_id = root.root_id, parent_id = parent,
                            name = name, name_key = key, rel_path = rel, is_dir = true, state = "dir" };
                        db.Entries.Add(row);
                        // Saved at once so the new directory's entry_id is available as the parent
                        // of the next segment.
                        await db.SaveChangesAsync(token);
                    }
                    else if (!row.is_dir) return 0;
                    // A non-directory row in the way of an ancestor ends registration; directories
                    // created earlier in the walk stay saved.
                    parent = row.entry_id;
                    continue;
                }
                // A directory already holding the file's name means nothing is registered for the
                // file.
                if (row is { is_dir: true }) return 0;
                if (row == null)
                {
                    row = new BackupEntryRow { root_id = root.root_id, parent_id = parent,
                        name = name, name_key = key, rel_path = rel };
                    db.Entries.Add(row);
                }
                //explicit because sibling names differing only in case share one key row
                row.name = name;
                // The stored name and path take the restored spelling.
                row.rel_path = rel;
                row.size = meta.Size;
                row.mtime_ticks = meta.MtimeTicks;
                row.ctime_ticks = meta.CtimeTicks;
                row.attrs = meta.Attrs;
                row.content_sha256 = manifest.Sha256;
                row.server_file_id = manifest.FileId;
                // Retry and absence bookkeeping is reset because the file is now present.
                row.attempts = 0;
                row.next_attempt_ms = 0;
                row.last_error = null;
                row.absent_since_ms = null;
                // Current content is recorded as already synced at this revision; otherwise the
                // entry is left pending.
                if (current)
                {
                    row.state = "synced";
                    row.synced_revision_id = manifest.RevisionId;
                    row.synced_sha256 = manifest.Sha256;
                    row.synced_size = meta.Size;
                    row.synced_mtime_ticks = meta.MtimeTicks;
                    row.synced_attrs = meta.Attrs;
                }
                else row.state = "pending";
                // Saved before the tombstone delete, which needs the row's entry_id.
                await db.SaveChangesAsync(token);
                var id = row.entry_id;
                //A queued tombstone for this entry is obsolete now it is live again; one already in a batch stays.
                await db.Tombstones
                    .Where(t => t.entry_id == id && t.state == "queued" && t.batch_id == null)
                    .ExecuteDeleteAsync(token);
            }
            // The value is unused; WriteAsync requires a result.
            return 0;
        }, ct);
    }

    /// <summary>Owned terminal failure for a download, write, or queueing problem.</summary>
    private async Task FailAsync(BackupRestoreRow row, string error, CancellationToken ct)
    {
        // Failures are logged with their code and stored as the row's error_code.
        _logger.LogInformation("Backup restore {RestoreId} failed: {Error}", row.restore_id, error);
        await SetAsync(row, r =>
        {
            r.state = "failed";
            r.error_code = error;
        }, ct);
    }

    /// <summary>One durable, publishable state change; republishes the tray shape on every transition.</summary>
    private Task SetAsync(BackupRestoreRow row, Action<BackupRestoreRow> change, CancellationToken ct)
        => _index.WriteAsync(async (db, token) =>
        {
            // The change is applied to the caller's row too, so later code and the tray see it
            // even when no stored row exists.
            change(row);
            row.updated_ms = NowMs;
            //Other actors may change the stored row on their own contexts; the change applies onto a freshly read row.
            var stored = await db.Restores.SingleOrDefaultAsync(r => r.restore_id == row.restore_id, token);
            // A missing stored row leaves the database untouched while the tray shape is still
            // published.
            if (stored != null)
            {
                change(stored);
                // Both copies carry the same timestamp.
                stored.updated_ms = row.updated_ms;
                await db.SaveChangesAsync(token);
            }
            // Published after the save, so the tray never shows a state earlier than the stored
            // one.
            _current = Tray(row);
            return 0;
        }, ct);

    private void DeleteStaging(string restoreId)
    {
        try
        {
            var path = Path.Combine(Staging, restoreId + ".part");
            // A missing file is not an error.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be deleted is only logged; the restore's outcome is unchanged.
            _logger.LogWarning("Backup restore {RestoreId}: the staging file could not be deleted ({Type})",
                restoreId, exception.GetType().Name);
        }
    }

    /// <summary>
    /// For example, a zero wait becomes 1 s and a 20 min wait becomes the 15 min cap for fetches.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
        => value < min ? min : value > max ? max : value;
}
