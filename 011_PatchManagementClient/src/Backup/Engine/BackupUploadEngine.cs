/*
 * Uploads the due files of one backup root to the server and records each outcome in a local index
 * database. UploadRootAsync selects due entries, smallest first, and hands each to
 * UploadEntryAsync, which opens the file and passes it to UploadOpenAsync. That plans the chunks,
 * and UploadPlanAsync resumes a recorded upload or opens a new one, then sends chunks through
 * SendChunksAsync and commits through CommitAsync. The index's Uploads table keeps one row per
 * entry with a sent-chunk bitmap, so an interrupted upload can resume in a later run. A shared
 * BackupRunContext carries the transfer budget, counters and stop flags, and once it is stopped
 * each level returns without further uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Timing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// Uploads one root over the backup wire: open the upload, save the bitmap, stream the
/// needed chunks, commit, then update the index entry to <c>synced</c> with the recorded
/// snapshot as the anchor.
/// </summary>
public sealed class BackupUploadEngine
{
    /// <summary>
    /// Local index store: reads use short-lived contexts from CreateContext, and every write goes
    /// through a WriteAsync callback that reloads rows by id.
    /// </summary>
    private readonly BackupIndexStore _index;
    private readonly BackupServerClient _server;
    private readonly BackupFileReader _reader;
    private readonly IBackupFileSystem _fs;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupUploadEngine> _logger;

    /// <summary>
    /// Retry schedule for failed entries, built from 15 minutes and 24 hours; SetStateAsync passes
    /// it the entry's attempt count and Random.Shared.
    /// </summary>
    public static readonly Backoff EntryBackoff = new(TimeSpan.FromMinutes(15), TimeSpan.FromHours(24));

    public BackupUploadEngine(
        BackupIndexStore index, BackupServerClient server, BackupFileReader reader,
        IBackupFileSystem fs, TimeProvider time, ILogger<BackupUploadEngine> logger)
    {
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        _fs = fs ?? throw new ArgumentNullException(nameof(fs));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Unix milliseconds from the injected TimeProvider; next_attempt_ms values are written and
    /// compared on this scale.
    /// </summary>
    private long NowMs => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Uploads every due entry of the root. False means the whole root must come back
    /// later (invalid_root). True means this root is done (or waiting out its backoff);
    /// <c>run</c>'s own flags say whether a LAN-level stop happened.
    /// </summary>
    public async Task<bool> UploadRootAsync(
        BackupRootRow root, string rootFinalPath, BackupRunContext run, CancellationToken ct)
    {
        // Taken once so the whole query compares against one instant.
        long now = NowMs;
        List<BackupEntryRow> due;
        await using (var read = _index.CreateContext())
        {
            // Directories are excluded, and so are states such as synced or too_large. Sorting by
            // size, then mtime, then entry_id sends small files first and gives a stable order
            // between runs. The rows are untracked snapshots, and later writes look the entry up
            // again by entry_id.
            due = await read.Entries.AsNoTracking()
                .Where(e => e.root_id == root.root_id && !e.is_dir
                    && e.next_attempt_ms <= now
                    && (e.state == "pending" || e.state == "locked" || e.state == "changing" || e.state == "hard_linked"
                        // Invalid paths are not retried; everything else the device could
                        // not read is retried on the schedule.
                        || (e.state == "unreadable" && e.last_error != "invalid_path")))
                .OrderBy(e => e.size).ThenBy(e => e.mtime_ticks).ThenBy(e => e.entry_id)
                .ToListAsync(ct);
        }

        foreach (var entry in due)
        {
            ct.ThrowIfCancellationRequested();
            // A zero-byte check only asks whether the budget is already spent; any stop is
            // recorded on the run before run.Stopped is read, and that flag can also have been set
            // by an earlier entry.
            var stop = run.Budget.Check(0);
            if (stop is not BackupTransferStop.None)
                run.StopTransfers(stop);
            if (run.Stopped)
                return true; // this root is done for now; the run's flags explain why
            // Only an invalid_root answer gives false, and it abandons the rest of this root's
            // entries.
            if (!await UploadEntryAsync(root, rootFinalPath, entry, run, ct))
                return false;
        }
        return true;
    }

    private async Task<bool> UploadEntryAsync(BackupRootRow root, string rootFinalPath, BackupEntryRow entry, BackupRunContext run, CancellationToken ct)
    {
        // No backoff here, but the due query skips unreadable entries whose error is invalid_path,
        // so this entry is not picked up again.
        if (!BackupPathRules.TryValidate(entry.rel_path, out _))
        {
            run.Counters.Unreadable++;
            await SetStateAsync(entry, "unreadable", "invalid_path", backoff: false, ct);
            return true;
        }

        // Segments already validated above.
        var full = rootFinalPath;
        // rel_path is stored with backslash separators; each segment is joined through the
        // file-system abstraction rather than combined as one string.
        foreach (var segment in entry.rel_path.Split('\\'))
            full = _fs.Combine(full, segment);

        var opened = _reader.TryOpen(rootFinalPath, full, out var handle);
        switch (opened)
        {
            // A vanished file leaves its index row untouched: state and next_attempt_ms stay as
            // they were, so it is due again next run.
            case BackupOpenResult.NotFound:
                return true;
            case BackupOpenResult.Locked:
                run.Counters.Locked++;
                await SetStateAsync(entry, "locked", "locked", backoff: true, ct);
                return true;
            case BackupOpenResult.HardLinked:
                run.Counters.HardLinked++;
                await SetStateAsync(entry, "hard_linked", "hard_linked", backoff: true, ct);
                return true;
            case BackupOpenResult.Ok:
                // The handle stays open for every plan and upload attempt of this file and is
                // disposed when UploadOpenAsync returns.
                using (handle!)
                    return await UploadOpenAsync(root, entry, handle, run, ct);
            // Any other open result counts as unreadable; the error is recorded as unreadable only
            // for Unreadable, and as link otherwise.
            default:
                run.Counters.Unreadable++;
                await SetStateAsync(entry, "unreadable", opened == BackupOpenResult.Unreadable ? "unreadable" : "link", backoff: true, ct);
                return true;
        }
    }

    private async Task<bool> UploadOpenAsync(BackupRootRow root, BackupEntryRow entry, IBackupReadHandle handle, BackupRunContext run, CancellationToken ct)
    {
        // replans allows one re-read of the file; reopens is fed back into each attempt, so the
        // single allowed reopen covers both plans together.
        int replans = 0;
        int reopens = 0;
        while (true)
        {
            BackupFilePlan? plan;
            try
            {
                // IO and access errors while planning are sorted into locked or unreadable, and
                // both back off.
                plan = BackupChunkPlanner.Plan(handle, ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                var locked = BackupFileReader.ClassifyReadError(e) == BackupOpenResult.Locked;
                if (locked) run.Counters.Locked++;
                else run.Counters.Unreadable++;
                await SetStateAsync(entry, locked ? "locked" : "unreadable", locked ? "locked" : "unreadable", backoff: true, ct);
                return true;
            }

            // A null plan is recorded as changing with backoff, so the file is tried again later.
            if (plan is null)
            {
                await SetStateAsync(entry, "changing", "changing", backoff: true, ct);
                return true;
            }
            // The size limit comes from the run's policy; too_large is not among the due states,
            // so the entry is not tried again from here.
            if (plan.Size > run.Policy.MaxFileBytes)
            {
                await SetStateAsync(entry, "too_large", null, backoff: false, ct);
                return true;
            }

            var step = await UploadPlanAsync(root, entry, handle, plan, run, reopens, ct);
            switch (step.Next)
            {
                case Next.Done:
                    return true;
                case Next.InvalidRoot:
                    return false;
                // The post-increment test is true only the first time: replans goes from 0 to 1
                // and the loop plans again. A second Replan finds 1, fails the guard and falls
                // through to mark the file changing.
                case Next.Replan when replans++ == 0:
                    reopens = step.Reopens;
                    continue;
            }

            // The file moved twice: wait for it to settle instead of chasing it.
            await SetStateAsync(entry, "changing", "changing", backoff: true, ct);
            return true;
        }
    }

    /// <summary>
    /// One resume/open/upload/commit attempt against a fixed plan. <c>Replan</c> means the
    /// file changed under us and the caller should read it again; the number of recovery
    /// reopens is carried by the outcome.
    /// </summary>
    private async Task<Step> UploadPlanAsync(BackupRootRow root, BackupEntryRow entry, IBackupReadHandle handle, BackupFilePlan plan, BackupRunContext run, int reopens, CancellationToken ct)
    {
        // A recorded upload is used only if its plan hash matches and the server still reports it
        // open or committed; otherwise this is null.
        OpenUpload? upload = await ResumeAsync(entry, plan, run, ct);
        // The status request may have stopped the run on a non-answer, so nothing more is sent.
        if (run.Stopped)
            return new Step(Next.Done, reopens);

        while (true)
        {
            if (upload is null)
            {
                var request = Request(root, entry, plan);

                var reply = await _server.OpenUploadAsync(run.ServerIp, run.Session, request, ct);
                if (run.StopOnNonAnswer(reply))
                    return new Step(Next.Done, reopens);

                // A 200 with state unchanged and positive ids means the server already holds this
                // content; the entry is marked synced without sending chunks or counting an
                // upload.
                if (reply.Is(200))
                {
                    var unchanged = reply.Read<BackupUploadUnchangedResponse>();
                    if (unchanged?.State == "unchanged"
                        && unchanged.FileId > 0 && unchanged.RevisionId > 0)
                    {
                        await MarkSyncedAsync(entry, plan, unchanged.FileId, unchanged.RevisionId, ct);
                        return new Step(Next.Done, reopens);
                    }
                }

                // A 201 is accepted only with a needed list and an id that passes the UUID check.
                // The upload row is saved before any chunk is sent, so a later run can resume it.
                if (reply.Is(201) && reply.Read<BackupUploadOpenedResponse>() is { UploadId: { } id, Needed: { } needed } opened
                    && PmAuthEncoding.IsUuid(id))
                {
                    upload = await SaveUploadAsync(entry, plan, id, needed, opened.ExpiresAtMs, ct);
                }
                else
                {
                    // Every other reply goes to OpenRefusedAsync, including a 200 that was not a
                    // valid unchanged answer.
                    return await OpenRefusedAsync(entry, reply, run, reopens, ct);
                }
            }

            var current = upload.Value;
            // Committed is set when the server reports this upload already committed, or when a
            // chunk PUT learns that; sending is skipped and the commit is requested again.
            if (!current.Committed)
            {
                switch (await SendChunksAsync(entry, plan, handle, current, current.Needed, run, ct))
                {
                    case ChunkOutcome.Committed:
                        upload = current with { Committed = true };
                        break;
                    case ChunkOutcome.Reopen:
                        // One reopen per file: with reopens at 0 it becomes 1 and a new upload is
                        // opened; a second Reopen finds 1 and returns Done, leaving the entry's
                        // state unchanged.
                        if (reopens++ != 0)
                            return new Step(Next.Done, reopens);
                        // Dropping the local row and clearing upload makes the next loop pass open
                        // a fresh upload on the server.
                        await DropUploadAsync(entry.entry_id, ct);
                        upload = null;
                        continue;
                    case ChunkOutcome.Replan:
                        // The row is dropped because a new plan has a different plan hash, and
                        // ResumeAsync would discard the row anyway.
                        await DropUploadAsync(entry.entry_id, ct);
                        return new Step(Next.Replan, reopens);
                    case ChunkOutcome.Done:
                        break;
                    // Stop: SendChunksAsync has already set the entry's state, dropped the row or
                    // stopped the run.
                    default:
                        return new Step(Next.Done, reopens);
                }
            }

            // Anything the server recorded for this upload must match the file as it is now.
            if (!handle.Refresh().SameContentMeta(plan.Meta))
            {
                // The server's upload is aborted and the local row dropped, so the next pass
                // starts over with a fresh plan.
                await AbortAsync(run, upload.Value.UploadId, entry.entry_id, ct);
                await SetStateAsync(entry, "changing", "changing", backoff: true, ct);
                return new Step(Next.Done, reopens);
            }

            switch (await CommitAsync(entry, plan, handle, upload.Value, run, ct))
            {
                case CommitOutcome.Reopen:
                    if (reopens++ != 0)
                        return new Step(Next.Done, reopens);
                    await DropUploadAsync(entry.entry_id, ct);
                    upload = null;
                    continue;
                case CommitOutcome.Replan:
                    await DropUploadAsync(entry.entry_id, ct);
                    return new Step(Next.Replan, reopens);
                default:
                    return new Step(Next.Done, reopens);
            }
        }
    }

    /// <summary>
    /// Maps the server's refusal codes to outcomes; an unrecognised code falls through to the
    /// generic pending-with-backoff path below.
    /// </summary>
    private async Task<Step> OpenRefusedAsync(BackupEntryRow entry, BackupLanReply reply, BackupRunContext run, int reopens, CancellationToken ct)
    {
        switch (reply.Error)
        {
            // invalid_root ends this root: UploadRootAsync returns false and the remaining entries
            // wait.
            case "invalid_root":
                return new Step(Next.InvalidRoot, reopens);
            case "invalid_path":
                run.Counters.Unreadable++;
                await SetStateAsync(entry, "unreadable", "invalid_path", backoff: false, ct);
                return new Step(Next.Done, reopens);
            case "chunk_count_mismatch":
                // The server disagrees with the chunk list, so the file is planned again, using up
                // the single replan.
                return new Step(Next.Replan, reopens);
            case "file_too_large":
                await SetStateAsync(entry, "too_large", "file_too_large", backoff: false, ct);
                return new Step(Next.Done, reopens);
            case "quota_exceeded":
                // The entry's state is not changed, so it stays due and is tried again once
                // transfers resume.
                run.StopTransfers(BackupTransferStop.QuotaExceeded);
                return new Step(Next.Done, reopens);
            case "store_full":
                run.StopTransfers(BackupTransferStop.StoreFull, reply.RetryAfter);
                return new Step(Next.Done, reopens);
        }

        // The error code, or "error" when the reply has none, is stored as last_error, and the
        // entry goes back to pending with backoff.
        run.Counters.Errors++;
        _logger.LogInformation("Backup upload open answered {Status} {Error}; the file is not synced",
            reply.Status, reply.Error ?? "(no code)");
        await SetStateAsync(entry, "pending", reply.Error ?? "error", backoff: true, ct);
        return new Step(Next.Done, reopens);
    }

    /// <summary>
    /// Uploads the needed chunks in index order. <c>force</c> resends chunks the bitmap
    /// claims are held — used after the server says one is not expected.
    /// </summary>
    private async Task<ChunkOutcome> SendChunksAsync(BackupEntryRow entry, BackupFilePlan plan, IBackupReadHandle handle, OpenUpload upload, List<int> needed, BackupRunContext run, CancellationToken ct, bool force = false)
    {
        // With no upload row, every bit starts clear. The array holds one bit per chunk, rounded
        // up to whole bytes: 10 chunks give (10 + 7) / 8 = 2 bytes.
        var bitmap = await BitmapAsync(entry.entry_id, ct) ?? new byte[(plan.Chunks.Count + 7) / 8];

        // Bounds-checked and in-range: the server can answer upload_incomplete with its
        // own missing list, and indexing the chunk table with it un-validated would let
        // a compromised server crash or spin the daemon.
        var queue = new Queue<int>(needed.Where(i => i >= 0 && i < plan.Chunks.Count).Distinct().OrderBy(i => i));
        // Limits the chunk_not_expected recovery to one status refresh per call; a second such
        // reply goes to the default branch.
        bool refreshed = false;
        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var i = queue.Dequeue();
            // Chunk i is bit i % 8 of byte i / 8: chunk 10 is byte 1, mask 1 << 2 = 0x04.
            bool sent = (bitmap[i / 8] & (1 << (i % 8))) != 0;
            if (!force && sent)
                continue;
            var chunk = plan.Chunks[i];

            // The budget is checked against the chunk length before the chunk is read, so a spent
            // budget stops the file without reading or sending it.
            var stop = run.Budget.Check(chunk.Len);
            if (stop is not BackupTransferStop.None)
            {
                run.StopTransfers(stop);
                return ChunkOutcome.Stop;
            }

            byte[]? bytes;
            try
            {
                // A read failure or a null result both mean the bytes can no longer be read as
                // planned, and the file is treated as changing.
                bytes = BackupChunkPlanner.ReadChunk(handle, chunk);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                bytes = null;
            }
            if (bytes is null)
            {
                await AbortAsync(run, upload.UploadId, entry.entry_id, ct);
                await SetStateAsync(entry, "changing", "changing", backoff: true, ct);
                return ChunkOutcome.Stop;
            }

            // The whole frame — chunk bytes plus the request line — is what the transfer
            // limit must see, so the request line counts into the reservation.
            await run.Budget.TakeAsync(bytes.Length + 29, ct);

            var put = await _server.PutChunkAsync(run.ServerIp, run.Session, upload.UploadId, i, bytes, ct);
            if (run.StopOnNonAnswer(put))
                return ChunkOutcome.Stop;

            if (put.Is(200))
            {
                // The bit is set and the whole bitmap written back after each accepted chunk, so
                // an interrupted run resends only chunks that were not confirmed.
                run.Counters.BytesSent += bytes.Length;
                bitmap[i / 8] |= (byte)(1 << (i % 8));
                await SaveBitmapAsync(upload.UploadId, bitmap, ct);
                continue;
            }

            switch (put.Error)
            {
                // The server no longer knows this upload; the caller opens a new one, within its
                // single reopen.
                case "not_found" or "upload_expired":
                    return ChunkOutcome.Reopen;
                case "upload_superseded":
                    // Another upload of this file won the entry; drop this one.
                    await DropUploadAsync(entry.entry_id, ct);
                    return ChunkOutcome.Stop;
                case "upload_not_open":
                {
                    // The server says the upload is not open; if a status query shows it
                    // committed, the caller goes on to commit. Otherwise the local row is dropped
                    // and the entry's state is left as it was.
                    var statusReply = await _server.UploadStatusAsync(run.ServerIp, run.Session, upload.UploadId, ct);
                    if (run.StopOnNonAnswer(statusReply))
                        return ChunkOutcome.Stop;
                    if (statusReply.Is(200)
                        && statusReply.Read<BackupUploadStatusResponse>()?.State == "committed")
                        return ChunkOutcome.Committed;
                    await DropUploadAsync(entry.entry_id, ct);
                    return ChunkOutcome.Stop;
                }
                case "chunk_not_expected" when !refreshed:
                {
                    refreshed = true;
                    var refresh = await _server.UploadStatusAsync(run.ServerIp, run.Session, upload.UploadId, ct);
                    if (run.StopOnNonAnswer(refresh))
                        return ChunkOutcome.Stop;
                    var status = refresh.Is(200) ? refresh.Read<BackupUploadStatusResponse>() : null;
                    // Anything but an open status with a needed list is handled like a lost upload
                    // and reopened.
                    if (status?.State != "open" || status.Needed is null)
                        return ChunkOutcome.Reopen;
                    // The server's list replaces the queue after the same range check, and force
                    // makes the following sends ignore the local bitmap, which the server has just
                    // contradicted.
                    queue = new Queue<int>(status.Needed.Where(v => v >= 0 && v < plan.Chunks.Count).Distinct().OrderBy(v => v));
                    force = true;
                    continue;
                }
                case "chunk_hash_mismatch":
                    // A chunk's content no longer matches its planned hash, so the file is read
                    // and planned again.
                    return ChunkOutcome.Replan;
                case "store_full":
                    run.StopTransfers(BackupTransferStop.StoreFull, put.RetryAfter);
                    return ChunkOutcome.Stop;
                default:
                    run.Counters.Errors++;
                    _logger.LogInformation("Backup chunk PUT answered {Status} {Error}; the file is not synced",
                        put.Status, put.Error ?? "(no code)");
                    await SetStateAsync(entry, "pending", put.Error ?? "error", backoff: true, ct);
                    return ChunkOutcome.Stop;
            }
        }

        // Reached only when every queued chunk was skipped as sent or accepted by the server.
        return ChunkOutcome.Done;
    }

    private async Task<CommitOutcome> CommitAsync(BackupEntryRow entry, BackupFilePlan plan, IBackupReadHandle handle, OpenUpload upload, BackupRunContext run, CancellationToken ct)
    {
        // A second attempt happens only after an upload_incomplete answer on the first attempt and
        // a successful resend of the missing chunks.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var reply = await _server.CommitAsync(run.ServerIp, run.Session, upload.UploadId,
                new BackupCommitRequest { FileSha256 = plan.FileSha256, Size = plan.Size }, ct);

            if (run.StopOnNonAnswer(reply))
                return CommitOutcome.Done;

            // Success needs a 200 with positive file and revision ids; any other 200 body is
            // handled by the error switch below.
            if (reply.Is(200) && reply.Read<BackupCommitResponse>() is { FileId: > 0, RevisionId: > 0 } done)
            {
                run.Counters.FilesUploaded++;
                await MarkSyncedAsync(entry, plan, done.FileId, done.RevisionId, ct);
                return CommitOutcome.Done;
            }

            switch (reply.Error)
            {
                // The guard allows one resend; an upload_incomplete on the second attempt goes to
                // the default branch and the entry becomes pending with backoff.
                case "upload_incomplete" when attempt == 0 && reply.Read<BackupUploadIncompleteError>() is { Needed: { } missing }:
                    // The server is missing chunks: resend them once, then commit again.
                    switch (await SendChunksAsync(entry, plan, handle, upload, missing, run, ct, true))
                    {
                        case ChunkOutcome.Done:
                            // The missing chunks were sent, so the loop commits again.
                            continue;
                        case ChunkOutcome.Reopen:
                            return CommitOutcome.Reopen;
                        case ChunkOutcome.Replan:
                            return CommitOutcome.Replan;
                        default:
                            return CommitOutcome.Done;
                    }
                case "not_found" or "upload_expired":
                    return CommitOutcome.Reopen;
                case "digest_mismatch" or "size_mismatch":
                    // The server disagrees about the file: read it again.
                    return CommitOutcome.Replan;
                case "upload_superseded":
                    // Another upload of this file won the entry, so committing now would
                    // find this one gone. Drop it and let the next pass restart cleanly.
                    await DropUploadAsync(entry.entry_id, ct);
                    return CommitOutcome.Done;
                default:
                    run.Counters.Errors++;
                    _logger.LogInformation("Backup commit answered {Status} {Error}; the file is not synced",
                        reply.Status, reply.Error ?? "(no code)");
                    await SetStateAsync(entry, "pending", reply.Error ?? "error", backoff: true, ct);
                    return CommitOutcome.Done;
            }
        }

        await SetStateAsync(entry, "pending", "upload_incomplete", backoff: true, ct);
        return CommitOutcome.Done;
    }

    /// <summary>
    /// Returns null when no upload row exists, when the plan changed, or when the server no longer
    /// has the upload open or committed.
    /// </summary>
    private async Task<OpenUpload?> ResumeAsync(BackupEntryRow entry, BackupFilePlan plan, BackupRunContext run, CancellationToken ct)
    {
        BackupUploadRow? row;
        await using (var read = _index.CreateContext())
            row = await read.Uploads.AsNoTracking().SingleOrDefaultAsync(u => u.entry_id == entry.entry_id, ct);
        if (row is null)
            return null;

        // A row made for a different plan cannot be resumed: the server copy is aborted and the
        // local row removed.
        if (row.plan_sha256 != plan.PlanSha256)
        {
            await AbortAsync(run, row.upload_id, entry.entry_id, ct);
            return null;
        }

        var reply = await _server.UploadStatusAsync(run.ServerIp, run.Session, row.upload_id, ct);
        // On a non-answer the run is stopped, and UploadPlanAsync checks that flag before doing
        // anything else.
        if (run.StopOnNonAnswer(reply))
            return null;

        var status = reply.Is(200) ? reply.Read<BackupUploadStatusResponse>() : null;
        // The server's needed list is used, and SendChunksAsync still skips any chunk already set
        // in the local bitmap.
        if (status?.State == "open" && status.Needed is { } needed)
        {
            _logger.LogDebug("Backup resumes upload {UploadId}: {Count} chunk(s) still needed", row.upload_id, needed.Count);
            return new OpenUpload(row.upload_id, needed, Committed: false);
        }
        if (status?.State == "committed")
            return new OpenUpload(row.upload_id, [], Committed: true);

        // expired, aborted, missing or a malformed answer: the server dropped it
        await DropUploadAsync(entry.entry_id, ct);
        return null;
    }

    /// <summary>
    /// Stores a new upload row whose bitmap marks every chunk the server did not ask for as already
    /// sent. With 3 chunks and needed [1], bits 0 and 2 are set, giving byte 0b101 = 5.
    /// </summary>
    private async Task<OpenUpload> SaveUploadAsync(BackupEntryRow entry, BackupFilePlan plan, string uploadId, List<int> needed, long expiresMs, CancellationToken ct)
    {
        var bitmap = new byte[(plan.Chunks.Count + 7) / 8];
        for (int i = 0; i < plan.Chunks.Count; i++)
        {
            if (!needed.Contains(i))
                bitmap[i / 8] |= (byte)(1 << (i % 8));
        }

        await _index.WriteAsync(async (db, token) =>
        {
            // Any older row for the entry is deleted in the same write, so only one upload row
            // remains for each entry.
            await db.Uploads.Where(u => u.entry_id == entry.entry_id).ExecuteDeleteAsync(token);
            db.Uploads.Add(new BackupUploadRow
            {
                upload_id = uploadId,
                entry_id = entry.entry_id,
                plan_sha256 = plan.PlanSha256,
                file_sha256 = plan.FileSha256,
                size = plan.Size,
                chunk_count = plan.Chunks.Count,
                sent_bitmap = bitmap,
                created_ms = NowMs,
                expires_ms = expiresMs,
            });
            await db.SaveChangesAsync(token);
            return 0;
        }, ct);

        return new OpenUpload(uploadId, needed, Committed: false);
    }

    /// <summary>
    /// Returns null when the entry has no upload row, and SendChunksAsync then starts from an empty
    /// bitmap.
    /// </summary>
    private async Task<byte[]?> BitmapAsync(long entryId, CancellationToken ct)
    {
        await using var read = _index.CreateContext();
        var row = await read.Uploads.AsNoTracking().SingleOrDefaultAsync(u => u.entry_id == entryId, ct);
        return row?.sent_bitmap;
    }

    private Task SaveBitmapAsync(string uploadId, byte[] bitmap, CancellationToken ct) =>
        _index.WriteAsync<int>(async (db, token) =>
        {
            // The array is cloned so the value written is the bitmap as it stands now, apart from
            // the caller's array, which keeps changing as chunks are sent.
            var copy = (byte[])bitmap.Clone();
            await db.Uploads.Where(u => u.upload_id == uploadId)
                .ExecuteUpdateAsync(s => s.SetProperty(u => u.sent_bitmap, copy), token);
            return 0;
        }, ct);

    /// <summary>
    /// Removes the entry's local upload row only; the server is not contacted.
    /// </summary>
    private Task DropUploadAsync(long entryId, CancellationToken ct) =>
        _index.WriteAsync<int>(async (db, token) =>
        {
            await db.Uploads.Where(u => u.entry_id == entryId).ExecuteDeleteAsync(token);
            return 0;
        }, ct);

    /// <summary>
    /// The server abort is sent only when an id is given, and its reply is not checked; the local
    /// row is dropped in every case.
    /// </summary>
    private async Task AbortAsync(BackupRunContext run, string? uploadId, long entryId, CancellationToken ct)
    {
        if (uploadId is not null)
            await _server.AbortUploadAsync(run.ServerIp, run.Session, uploadId, ct);
        await DropUploadAsync(entryId, ct);
    }

    private Task MarkSyncedAsync(BackupEntryRow entry, BackupFilePlan plan, long fileId, long revisionId, CancellationToken ct) =>
        _index.WriteAsync<int>(async (db, token) =>
        {
            // If the entry row is gone, nothing is written, and the upload row is left in place.
            var row = await db.Entries.SingleOrDefaultAsync(e => e.entry_id == entry.entry_id, token);
            if (row is null)
                return 0;

            // Anchor on the snapshot the server received, not the file's current meta:
            // a file that moved while committing must not compare as synced.
            row.server_file_id = fileId;
            row.synced_revision_id = revisionId;
            row.synced_sha256 = plan.FileSha256;
            row.synced_size = plan.Size;
            row.synced_mtime_ticks = plan.Meta.MtimeTicks;
            row.synced_attrs = plan.Meta.Attrs;
            row.content_sha256 = plan.FileSha256;
            row.file_ref = plan.Meta.FileRef;
            row.size = plan.Size;
            row.mtime_ticks = plan.Meta.MtimeTicks;
            row.ctime_ticks = plan.Meta.CtimeTicks;
            row.attrs = plan.Meta.Attrs;
            row.state = "synced";
            // Resetting attempts and next_attempt_ms restarts the backoff schedule for the next
            // failure and makes the entry eligible as soon as it leaves synced.
            row.attempts = 0;
            row.next_attempt_ms = 0;
            row.last_error = null;

            // The upload row is deleted in the same write as the entry update.
            await db.Uploads.Where(u => u.entry_id == entry.entry_id).ExecuteDeleteAsync(token);
            await db.SaveChangesAsync(token);
            return 0;
        }, ct);

    /// <summary>
    /// Records a new state and last_error on the entry; without backoff, attempts and
    /// next_attempt_ms keep their old values.
    /// </summary>
    private Task SetStateAsync(BackupEntryRow entry, string state, string? error, bool backoff, CancellationToken ct) =>
        _index.WriteAsync<int>(async (db, token) =>
        {
            var row = await db.Entries.SingleOrDefaultAsync(e => e.entry_id == entry.entry_id, token);
            if (row is null)
                return 0;
            row.state = state;
            row.last_error = error;
            if (backoff)
            {
                // The delay is taken from the attempt count before it is raised: an entry with 0
                // attempts gets the delay for 0 and moves to 1. The count stops rising at 64.
                row.next_attempt_ms = NowMs + (long)EntryBackoff.Next(row.attempts, Random.Shared).TotalMilliseconds;
                if (row.attempts < 64) row.attempts++;
            }
            await db.SaveChangesAsync(token);
            return 0;
        }, ct);

    /// <summary>
    /// Builds the open request from the plan rather than the index row; ChunkBytes is 4 MiB
    /// (4194304 bytes), and PrevRevisionId carries the last synced revision.
    /// </summary>
    private static BackupUploadRequest Request(BackupRootRow root, BackupEntryRow entry, BackupFilePlan plan) =>
        new()
        {
            RootId = root.root_id,
            Path = entry.rel_path,
            Size = plan.Size,
            MtimeMs = UnixMs(plan.Meta.MtimeTicks),
            CtimeMs = UnixMs(plan.Meta.CtimeTicks),
            Attrs = plan.Meta.Attrs,
            ChunkBytes = 4 * 1024 * 1024,
            FileSha256 = plan.FileSha256,
            Chunks = [.. plan.Chunks],
            PrevRevisionId = entry.synced_revision_id,
        };

    /// <summary>
    /// Converts Windows file-time ticks (100 ns units from 1601) to Unix milliseconds. Non-positive
    /// ticks, times before 1970 and values DateTime cannot represent all give 0. For example,
    /// 116444736000010000 ticks is 1 ms after the Unix epoch, so it gives 1.
    /// </summary>
    public static long UnixMs(long fileTimeTicks)
    {
        if (fileTimeTicks <= 0)
            return 0;
        try
        {
            var ms = new DateTimeOffset(DateTime.FromFileTimeUtc(fileTimeTicks)).ToUnixTimeMilliseconds();
            return ms < 0 ? 0 : ms;
        }
        catch (ArgumentOutOfRangeException)
        {
            return 0;
        }
    }

    /// <summary>
    /// An upload known on both sides: its server id, the chunk indexes the server still needs, and
    /// whether the server already reports it committed.
    /// </summary>
    private readonly record struct OpenUpload(string UploadId, List<int> Needed, bool Committed);

    /// <summary>How a pass over the needed chunks ended: <c>Stop</c> means the file waits for a later run.</summary>
    private enum ChunkOutcome
    {
        Done,
        Reopen,
        Replan,
        /// <summary>
        /// The server reports the upload already committed, so the caller skips to the commit step.
        /// </summary>
        Committed,
        Stop,
    }

    /// <summary>
    /// Result of the commit step: Reopen opens a new upload, Replan reads the file again, and Done
    /// covers success and every recorded failure.
    /// </summary>
    private enum CommitOutcome
    {
        Done,
        Reopen,
        Replan,
    }

    /// <summary>
    /// One attempt's verdict: <c>Replan</c> means the file changed under us and the
    /// caller should read it again (at most once).
    /// </summary>
    private enum Next
    {
        Done,
        Replan,
        /// <summary>
        /// The server rejected the root; UploadRootAsync returns false for the whole root.
        /// </summary>
        InvalidRoot,
    }

    /// <summary>One attempt's verdict plus the reopens it spent.</summary>
    private readonly record struct Step(Next Next, int Reopens);
}
