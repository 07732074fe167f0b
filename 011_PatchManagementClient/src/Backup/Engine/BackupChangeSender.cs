/*
 * Turns a root's absent index entries into tombstones and reports them to the PM server in
 * numbered batches. SendRootAsync first queues the tombstones, then loops over NextBatchAsync and
 * sends each batch; the server's answer decides whether AckAsync deletes the batch, the batch is
 * marked held, or the loop ends. A batch keeps its number while it waits, so a batch that was cut
 * off, or released from a hold by ReleaseClosedHoldsAsync, is sent again under the same number
 * before any new batch is numbered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// Sends tombstone batches. A 200 frees the sent tombstones and moves the root's generation.
/// A 202 marks the batch as held until an administrator decides. An "invalid_root" answer
/// ends the root; anything else drops the batch and counts an error.
/// </summary>
public sealed class BackupChangeSender
{
    private readonly BackupIndexStore _index;
    private readonly BackupServerClient _server;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupChangeSender> _logger;

    public BackupChangeSender(BackupIndexStore index, BackupServerClient server,
        TimeProvider time, ILogger<BackupChangeSender> logger)
    {
        // Each dependency is required; a null one throws ArgumentNullException.
        _index = index ?? throw new ArgumentNullException(nameof(index));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Sends every queued tombstone of <paramref name="root"/>. Returns false when
    /// the server answers that the root is invalid.</summary>
    public async Task<bool> SendRootAsync(BackupRootRow root, BackupRunContext run, CancellationToken ct)
    {
        await QueueAsync(root, ct);
        // The loop ends when the run is stopped, when no queued tombstone is left, or on
        // invalid_root.
        while (!run.Stopped)
        {
            ct.ThrowIfCancellationRequested();
            var batch = await NextBatchAsync(root, ct);
            // Returning true here means every queued tombstone of the root has been acked, dropped
            // or held.
            if (batch.Count == 0) return true;
            var body = new BackupChangesRequest
            {
                RootId = root.root_id,
                BatchId = batch[0].batch_id,
                RootState = "present",
                Tombstones = batch.Select(t => new BackupTombstone
                {
                    FileId = t.server_file_id, Path = t.rel_path, AbsentSinceMs = t.absent_since_ms,
                }).ToList()
            };
            var reply = await _server.ChangesAsync(run.ServerIp, run.Session, body, ct);
            // When the run stops on this reply, the batch stays queued with its number, so the
            // next call sends it again under the same BatchId.
            if (run.StopOnNonAnswer(reply)) return true;
            var ids = batch.Select(t => t.tombstone_id).ToList();
            // If the 200 body cannot be read, the pattern fails and the reply goes on to the later
            // branches; unless its error is invalid_root, the batch is dropped as an error.
            if (reply.Is(200) && reply.Read<BackupChangesResponse>() is { } ok)
            {
                await AckAsync(root, ids, ok.Generation, ct);
            }
            else if (reply.Is(202) && reply.Read<BackupChangesHeldResponse>() is { Held: true } held
                && held.HoldId is not null && PmAuthEncoding.IsUuid(held.HoldId))
            {
                _logger.LogWarning("Backup: the PM server holds {Count} deletion(s) of root {RootId} " +
                    "(hold {HoldId}) until an administrator decides", batch.Count, root.root_id, held.HoldId);
                // Held rows keep their batch_id and leave the "queued" state, so NextBatchAsync
                // skips them until they are released.
                var holdId = held.HoldId;
                await _index.WriteAsync(async (db, token) =>
                {
                    await db.Tombstones.Where(t => ids.Contains(t.tombstone_id))
                        .ExecuteUpdateAsync(s => s.SetProperty(t => t.state, "held")
                            .SetProperty(t => t.hold_id, holdId), token);
                    return 0;
                }, ct);
            }
            else if (reply.Error == "invalid_root")
            {
                // The batch stays queued and numbered.
                return false;
            }
            else
            {
                run.Counters.Errors++;
                _logger.LogWarning("Backup change batch of root {RootId} answered {Status} {Error}; " +
                    "its {Count} tombstone(s) are dropped", root.root_id, reply.Status,
                    reply.Error ?? "(no code)", batch.Count);
                // A null generation deletes the batch without touching the root's generations.
                await AckAsync(root, ids, null, ct);
            }
        }
        return true;
    }

    /// <summary>Held tombstones whose hold is no longer open go back to the queue.</summary>
    public Task ReleaseClosedHoldsAsync(IReadOnlyCollection<string> openHolds, CancellationToken ct)
    {
        return _index.WriteAsync<int>(async (db, token) =>
        {
            // A held row with no hold_id is always released. An empty openHolds collection
            // releases every held row.
            await db.Tombstones.Where(t => t.state == "held")
                .Where(t => t.hold_id == null || !openHolds.Contains(t.hold_id))
                .ExecuteUpdateAsync(s => s.SetProperty(t => t.state, "queued")
                    .SetProperty(t => t.hold_id, null as string), token);
            return 0;
        }, ct);
    }

    private Task QueueAsync(BackupRootRow root, CancellationToken ct) =>
        _index.WriteAsync(async (db, token) =>
        {
            // A single timestamp is used as both the creation time and the fallback absence time
            // for every tombstone in this pass.
            var detected = _time.GetUtcNow().ToUnixTimeMilliseconds();
            var gone = db.Entries.Where(e => e.root_id == root.root_id && e.state == "absent");
            // The absent entries are loaded into memory before the bulk deletes below remove them.
            foreach (var entry in gone.ToList())
            {
                db.Tombstones.Add(new BackupTombstoneRow
                {
                    root_id = root.root_id,
                    rel_path = entry.rel_path,
                    server_file_id = entry.server_file_id,
                    absent_since_ms = entry.absent_since_ms ?? detected,
                    state = "queued",
                    created_ms = detected,
                });
            }
            // The new tombstones are saved before the bulk deletes below run straight against the
            // database.
            await db.SaveChangesAsync(token);
            // Uploads go first, while the absent entries they point to still match the query.
            await db.Uploads.Where(u => gone.Any(e => u.entry_id == e.entry_id)).ExecuteDeleteAsync(token);
            await gone.ExecuteDeleteAsync(token);
            return 0;
        }, ct);

    /// <summary>A batch that already has a number is resent under that number; otherwise up
    /// to 500 unnumbered queued tombstones get a fresh batch number.</summary>
    private Task<List<BackupTombstoneRow>> NextBatchAsync(BackupRootRow root, CancellationToken ct) =>
        _index.WriteAsync(async (db, token) =>
        {
            var queued = db.Tombstones.Where(t => t.root_id == root.root_id
                && t.state == "queued");
            // The oldest numbered batch, ordered by its lowest tombstone_id, wins over any
            // unnumbered rows.
            var sent = await queued.Where(t => t.batch_id != null).OrderBy(t => t.tombstone_id)
                .Select(t => t.batch_id).FirstOrDefaultAsync(token);
            if (sent is not null)
                return await queued.Where(t => t.batch_id == sent).OrderBy(t => t.tombstone_id).Take(500).ToListAsync(token);
            var fresh = await queued.Where(t => t.batch_id == null).OrderBy(t => t.tombstone_id).Take(500).ToListAsync(token);
            if (fresh.Count == 0) return fresh;
            // A new batch number is only stored after the rows are picked, so a batch holds at
            // most 500 tombstones.
            var batchId = Guid.NewGuid().ToString("D");
            foreach (var t in fresh) t.batch_id = batchId;
            await db.SaveChangesAsync(token);
            return fresh;
        }, ct);

    private Task AckAsync(BackupRootRow root, List<long> ids, long? generation, CancellationToken ct)
    {
        return _index.WriteAsync<int>(async (db, token) =>
        {
            // The absent entries behind the tombstones go with them, uploads included.
            var entryIds = await db.Tombstones.Where(t => ids.Contains(t.tombstone_id))
                .Where(t => t.entry_id != null).Select(t => t.entry_id!.Value).ToListAsync(token);
            await db.Tombstones.Where(t => ids.Contains(t.tombstone_id)).ExecuteDeleteAsync(token);
            // An entry that is no longer absent is kept even when a tombstone pointed to it.
            var gone = db.Entries.Where(e => entryIds.Contains(e.entry_id) && e.state == "absent");
            await db.Uploads.Where(u => gone.Any(e => e.entry_id == u.entry_id)).ExecuteDeleteAsync(token);
            await gone.ExecuteDeleteAsync(token);
            if (generation is { } g)
            {
                var fresh = await db.Roots.SingleOrDefaultAsync(r => r.root_id == root.root_id, token);
                if (fresh is not null)
                {
                    // Example: with server 7 and reconciled 7, a generation of 8 moves both to 8,
                    // but 10 moves only server to 10 and leaves reconciled at 7. If reconciled
                    // already lags at 5, it stays at 5.
                    if (fresh.reconciled_generation == fresh.server_generation && g <= fresh.server_generation + 1)
                        fresh.reconciled_generation = g; // a gap above the known one never marks deliveries done
                    fresh.server_generation = g;
                    // The caller's root row is updated to match the stored values, so later
                    // batches in the same loop compare against them.
                    root.server_generation = g;
                    root.reconciled_generation = fresh.reconciled_generation;
                    await db.SaveChangesAsync(token);
                }
            }
            return 0;
        }, ct);
    }
}
