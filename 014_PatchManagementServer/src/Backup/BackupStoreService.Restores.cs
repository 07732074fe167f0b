using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Patch.Management.Core.Backup;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

// The restores: a file's revisions, a root's deleted files, a revision's manifest and chunks, and the
// restores an operator asks of a device.
public sealed partial class BackupStoreService
{
    private static readonly TimeSpan OperatorRestoreLifetime = TimeSpan.FromDays(7);

    public Task<BackupStoreResult> ManifestAsync(Guid deviceId, long revisionId, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            var revision = await db.Revisions.AsNoTracking()
                .SingleOrDefaultAsync(r => r.revision_id == revisionId && r.device_id == deviceId, ct);
            var file = revision is null ? null : await db.Files.AsNoTracking().SingleAsync(f => f.file_id == revision.file_id, ct);
            if (revision is null || file is null)
                return BackupStoreResult.Fail(404, "not_found");
            var chunks = await db.RevisionChunks.AsNoTracking().Where(c => c.revision_id == revisionId).OrderBy(c => c.i)
                .Select(c => new BackupChunkInfo { I = c.i, Len = c.len, Sha256 = c.sha256 }).ToListAsync(ct);
            return BackupStoreResult.Ok(new BackupRevisionManifestResponse
            {
                RevisionId = revision.revision_id, FileId = file.file_id, RootId = file.root_id.ToString("D"),
                Path = OpenPath(keys, file), Size = revision.size, MtimeMs = revision.mtime_ms,
                ChunkBytes = revision.chunk_bytes, Sha256 = revision.file_sha256, Chunks = chunks
            });
        });

    /// <summary>The plain bytes of one chunk of a revision of the device.</summary>
    public Task<BackupStoreResult> RevisionChunkAsync(Guid deviceId, long revisionId, int i, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            var chunk = await db.RevisionChunks.AsNoTracking()
                .Where(c => c.revision_id == revisionId && c.i == i
                            && db.Revisions.Any(r => r.revision_id == revisionId && r.device_id == deviceId))
                .SingleOrDefaultAsync(ct);
            if (chunk is null)
                return BackupStoreResult.Fail(404, "not_found");
            var path = _paths.Chunk(chunk.chunk_key);
            var plain = File.Exists(path) ? Open(keys, "chunk|" + chunk.chunk_key, await File.ReadAllBytesAsync(path, ct)) : null;
            if (plain is null)
            {
                _logger.LogError("Backup chunk {Index} of revision {RevisionId} is missing or does not open", i, revisionId);
                return BackupStoreResult.Fail(404, "not_found");
            }
            return BackupStoreResult.Bytes(plain);
        });

    /// <summary>A file's revisions, newest first; the cursor is the seq the next page starts below (<c>0</c> first).</summary>
    public Task<BackupStoreResult> FileRevisionsAsync(Guid deviceId, long fileId, string? cursor, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            if (!TryCursor(cursor, out var below))
                return Invalid();
            if (!await db.Files.AnyAsync(f => f.file_id == fileId && f.device_id == deviceId, ct))
                return BackupStoreResult.Fail(404, "not_found");
            var page = await db.Revisions.AsNoTracking()
                .Where(r => r.file_id == fileId && (below == 0 || r.seq < below - 1))
                .OrderByDescending(r => r.seq).Take(PageSize + 1).ToListAsync(ct);
            var more = page.Count > PageSize;
            page = page.Take(PageSize).ToList();
            return BackupStoreResult.Ok(new BackupRevisionsResponse
            {
                Items = page.Select(r => new BackupRevisionItem
                {
                    RevisionId = r.revision_id, Seq = r.seq, Size = r.size, MtimeMs = r.mtime_ms,
                    CommittedMs = Ms(r.committed_at), Location = r.location
                }).ToList(),
                // Seq + 1, so a page that ends at seq 0 still gives a cursor that is not the first page's.
                Next = more ? Text(page[^1].seq + 1) : null
            });
        });

    /// <summary>A root's deleted files, most recently deleted first; the cursor is the offset of the next page.</summary>
    public Task<BackupStoreResult> DeletedAsync(Guid deviceId, string rootId, string? cursor, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (await RootAsync(db, deviceId, rootId, ct) is not { } root)
                return BackupStoreResult.Fail(404, "invalid_root");
            if (!TryCursor(cursor, out var skip))
                return Invalid();
            var page = await db.Files.AsNoTracking()
                .Where(f => f.device_id == deviceId && f.root_id == root.root_id && f.deleted_at != null)
                .Join(db.Revisions, f => f.current_revision_id, r => r.revision_id, (f, r) => new { f, r })
                .OrderByDescending(x => x.f.deleted_at).ThenByDescending(x => x.f.file_id)
                .Skip((int)Math.Min(skip, int.MaxValue)).Take(PageSize + 1)
                .ToListAsync(ct);
            var shown = page.Take(PageSize).ToList();
            return BackupStoreResult.Ok(new BackupDeletedResponse
            {
                Items = shown.Select(x => new BackupDeletedItem
                {
                    FileId = x.f.file_id, Path = OpenPath(keys, x.f), DeletedMs = Ms(x.f.deleted_at!.Value),
                    RevisionId = x.r.revision_id, Size = x.r.size, MtimeMs = x.r.mtime_ms
                }).ToList(),
                Next = page.Count > PageSize ? Text(skip + PageSize) : null
            });
        });

    /// <summary>The restores an operator asked of the device and it has not ended; the first answer marks each delivered.</summary>
    public Task<BackupStoreResult> OperatorRestoresAsync(Guid deviceId, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            var now = Now;
            var open = await db.OperatorRestores.Where(r => r.device_id == deviceId && r.ended_at == null).ToListAsync(ct);
            foreach (var stale in open.Where(r => r.expires_at <= now))
                (stale.state, stale.ended_at, stale.updated_at) = ("expired", now, now);
            var live = open.Where(r => r.ended_at == null).OrderBy(r => r.created_at).ToList();
            var ids = live.Select(r => r.restore_id).ToList();
            var items = await db.OperatorRestoreItems.Where(i => ids.Contains(i.restore_id)).ToListAsync(ct);
            foreach (var restore in live.Where(r => r.delivered_at is null))
                (restore.delivered_at, restore.updated_at) = (now, now);
            foreach (var item in items.Where(i => i.state == "pending"))
                (item.state, item.updated_at) = ("delivered", now);
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Ok(new BackupOperatorRestoresResponse
            {
                Items = live.Select(r => new BackupOperatorRestore
                {
                    RestoreId = r.restore_id.ToString("D"), Mode = r.mode == "overwrite" ? "replace" : "copy",
                    Reason = r.reason, Operator = r.operator_name, RequestedMs = Ms(r.created_at),
                    Revisions = items.Where(i => i.restore_id == r.restore_id).Select(i => i.revision_id).ToList()
                }).ToList()
            });
        });

    /// <summary>The device's result of an operator restore: the request's state and each revision's.</summary>
    public Task<BackupStoreResult> OperatorResultAsync(Guid deviceId, string restoreId, BackupOperatorResultRequest request, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            if (!TryId(restoreId, out var id)
                || await db.OperatorRestores.SingleOrDefaultAsync(r => r.restore_id == id && r.device_id == deviceId, ct) is not { } restore)
                return BackupStoreResult.Fail(404, "not_found");
            if (request.State is not ("done" or "partial" or "failed" or "waiting_owner")
                || request.Items?.Any(i => i is null || i.State.Length is 0 or > 16 || i.Error?.Length > 32) == true)
                return Invalid();
            if (restore.ended_at is not null)
                return BackupStoreResult.Fail(409, "restore_ended");
            var now = Now;
            var items = await db.OperatorRestoreItems.Where(i => i.restore_id == id).ToListAsync(ct);
            foreach (var given in request.Items ?? [])
            {
                if (items.FirstOrDefault(i => i.revision_id == given.RevisionId) is not { } item)
                    continue;
                item.state = given.State == "done" ? "restored" : given.State;
                item.error = given.Error;
                item.conflict_kept = given.ConflictKept;
                item.updated_at = now;
            }
            restore.state = request.State;
            restore.updated_at = now;
            if (request.State != "waiting_owner")
                restore.ended_at = now;
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Empty(204);
        });

    /// <summary>Records an operator's restore of revisions of one device (from the admin pipe); the device
    /// collects it on its next poll. Null when a revision is not the device's.</summary>
    public Task<BackupStoreResult> RequestOperatorRestoreAsync(Guid deviceId, bool replace, string reason,
        IReadOnlyList<long> revisions, string? operatorSid, string? operatorName, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            // As the device takes a request: a displayable reason, at most 100 revisions.
            if (!BackupPathRules.IsDisplayText(reason, 500) || revisions is not { Count: > 0 and <= 100 })
                return Invalid();
            var wanted = revisions.Distinct().ToList();
            var found = await db.Revisions.Where(r => r.device_id == deviceId && wanted.Contains(r.revision_id))
                .Select(r => new { r.revision_id, r.file_id }).ToListAsync(ct);
            if (found.Count != wanted.Count)
                return BackupStoreResult.Fail(404, "not_found");
            var now = Now;
            var restore = new BackupOperatorRestoreRecord
            {
                restore_id = Guid.NewGuid(), device_id = deviceId, mode = replace ? "overwrite" : "download",
                reason = reason.Trim(), operator_sid = operatorSid ?? "", operator_name = operatorName ?? "",
                created_at = now, updated_at = now, expires_at = now + OperatorRestoreLifetime
            };
            db.OperatorRestores.Add(restore);
            db.OperatorRestoreItems.AddRange(found.Select(f => new BackupOperatorRestoreItemRecord
            {
                restore_id = restore.restore_id, revision_id = f.revision_id, file_id = f.file_id, updated_at = now
            }));
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Json(201, new BackupOperatorRestore
            {
                RestoreId = restore.restore_id.ToString("D"), Mode = replace ? "replace" : "copy", Reason = restore.reason,
                Operator = restore.operator_name, Revisions = wanted, RequestedMs = Ms(now)
            });
        });

    /// <summary>"0", or a positive decimal with no leading zero.</summary>
    private static bool TryCursor(string? cursor, out long value)
    {
        value = 0;
        return cursor is { Length: > 0 and <= 19 } && (cursor == "0" || cursor[0] != '0')
               && long.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }
}
