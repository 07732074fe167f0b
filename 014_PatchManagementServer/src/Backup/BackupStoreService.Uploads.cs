using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Patch.Management.Core.Backup;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

// The uploads: a file opens an upload naming its 4 MiB chunks, sends the chunks the server does not hold
// yet (per device, by content), and commits it as the file's next revision.
public sealed partial class BackupStoreService
{
    public const int ChunkBytes = 4 * 1024 * 1024;
    private static readonly TimeSpan UploadLifetime = TimeSpan.FromHours(24);
    private static readonly TimeSpan FullRetry = TimeSpan.FromHours(1);

    public Task<BackupStoreResult> OpenUploadAsync(Guid deviceId, BackupUploadRequest request, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (await RootAsync(db, deviceId, request.RootId, ct) is not { } root)
                return BackupStoreResult.Fail(404, "invalid_root");
            if (!BackupPathRules.TryValidate(request.Path, out _))
                return BackupStoreResult.Fail(400, "invalid_path");
            if (request.Size > _settings.MaxFileBytes)
                return BackupStoreResult.Fail(413, "file_too_large");
            if (request.Size < 0 || request.ChunkBytes != ChunkBytes || !IsHash(request.FileSha256) || request.Chunks is not { } chunks)
                return Invalid();
            var count = (int)((request.Size + ChunkBytes - 1) / ChunkBytes);
            if (chunks.Count != count)
                return BackupStoreResult.Fail(400, "chunk_count_mismatch");
            for (var i = 0; i < count; i++)
            {
                var expected = (int)Math.Min(ChunkBytes, request.Size - (long)i * ChunkBytes);
                if (chunks[i] is not { } c || c.I != i || c.Len != expected || !IsHash(c.Sha256))
                    return Invalid();
            }

            var pathKey = PathKey(keys, deviceId, root.root_id, request.Path);
            var file = await db.Files.AsNoTracking().SingleOrDefaultAsync(f => f.device_id == deviceId && f.path_key == pathKey, ct);
            if (file is { deleted_at: null, current_revision_id: { } current }
                && await db.Revisions.AnyAsync(r => r.revision_id == current && r.file_sha256 == request.FileSha256
                                                    && r.size == request.Size, ct))
                return BackupStoreResult.Ok(new BackupUploadUnchangedResponse
                {
                    State = "unchanged", FileId = file.file_id, RevisionId = current
                });

            var now = Now;
            var keyOf = chunks.Select(c => ChunkKey(keys, deviceId, c.Sha256)).ToList();
            var held = await db.Chunks.Where(c => c.device_id == deviceId && keyOf.Contains(c.chunk_key)
                                                  && c.state == BackupChunkRecord.StateLive)
                .Select(c => c.chunk_key).ToListAsync(ct);
            var wanted = new HashSet<string>(held, StringComparer.Ordinal);
            var needed = new List<int>();
            for (var i = 0; i < count; i++)
            {
                // A chunk the device stored before, or one that repeats in this file, is sent once.
                if (wanted.Add(keyOf[i]))
                    needed.Add(i);
            }
            if (!_state.HasRoom(await _catalog.ReservedBytesTotalAsync(ct), needed.Sum(i => (long)chunks[i].Len)))
                return BackupStoreResult.Fail(507, "store_full", FullRetry);

            // A newer upload of the same file replaces the one still open.
            await db.Uploads.Where(u => u.device_id == deviceId && u.path_key == pathKey && u.state == BackupUploadRecord.StateOpen)
                .ExecuteUpdateAsync(s => s.SetProperty(u => u.state, BackupUploadRecord.StateSuperseded), ct);
            var upload = new BackupUploadRecord
            {
                upload_id = Guid.NewGuid(), device_id = deviceId, root_id = root.root_id, path_key = pathKey,
                path_enc = SealPath(keys, deviceId, root.root_id, request.Path), size = request.Size,
                mtime_ms = request.MtimeMs, ctime_ms = request.CtimeMs, attrs = request.Attrs, chunk_bytes = ChunkBytes,
                file_sha256 = request.FileSha256, chunk_count = count, created_at = now, last_activity_at = now,
                expires_at = now + UploadLifetime
            };
            db.Uploads.Add(upload);
            db.UploadChunks.AddRange(chunks.Select(c => new BackupUploadChunkRecord
            {
                upload_id = upload.upload_id, i = c.I, sha256 = c.Sha256, len = c.Len, chunk_key = keyOf[c.I],
                needed = needed.Contains(c.I)
            }));
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Json(201, new BackupUploadOpenedResponse
            {
                UploadId = upload.upload_id.ToString("D"), Needed = needed, ExpiresAtMs = Ms(upload.expires_at)
            });
        });

    /// <summary>Stores one needed chunk, checked against its length and hash, sealed in the store folder.</summary>
    public Task<BackupStoreResult> PutChunkAsync(Guid deviceId, string uploadId, int i, byte[] bytes, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (await OpenUploadRowAsync(db, deviceId, uploadId, ct) is not { } upload)
                return BackupStoreResult.Fail(404, "not_found");
            if (upload.state != BackupUploadRecord.StateOpen)
                return NotOpen(upload);
            var chunk = await db.UploadChunks.SingleOrDefaultAsync(c => c.upload_id == upload.upload_id && c.i == i, ct);
            if (chunk is not { needed: true })
                return BackupStoreResult.Fail(409, "chunk_not_expected");
            if (bytes.Length != chunk.len || BackupCrypto.Sha256Hex(bytes) != chunk.sha256)
                return BackupStoreResult.Fail(400, "chunk_hash_mismatch");
            if (chunk.received_at is null)
            {
                if (!_state.HasRoom(await _catalog.ReservedBytesTotalAsync(ct), 0))
                    return BackupStoreResult.Fail(507, "store_full", FullRetry);
                WriteChunk(keys, chunk.chunk_key!, bytes);
                chunk.received_at = Now;
            }
            upload.last_activity_at = Now;
            upload.expires_at = Now + UploadLifetime;
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Empty(200);
        });

    /// <summary>
    /// Commits an upload as the file's next revision once every chunk is held and the chunks, read back
    /// from the store, give the file's hash. A commit sent again answers the revision it made.
    /// </summary>
    public Task<BackupStoreResult> CommitAsync(Guid deviceId, string uploadId, BackupCommitRequest request, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (await OpenUploadRowAsync(db, deviceId, uploadId, ct) is not { } upload)
                return BackupStoreResult.Fail(404, "not_found");
            if (upload is { state: BackupUploadRecord.StateCommitted, file_id: { } doneFile, revision_id: { } doneRevision })
                return BackupStoreResult.Ok(new BackupCommitResponse { FileId = doneFile, RevisionId = doneRevision });
            if (upload.state != BackupUploadRecord.StateOpen)
                return NotOpen(upload);
            if (request.FileSha256 != upload.file_sha256)
                return BackupStoreResult.Fail(409, "digest_mismatch");
            if (request.Size != upload.size)
                return BackupStoreResult.Fail(409, "size_mismatch");
            var chunks = await db.UploadChunks.Where(c => c.upload_id == upload.upload_id).OrderBy(c => c.i).ToListAsync(ct);
            var missing = chunks.Where(c => c.needed && c.received_at == null).Select(c => c.i).ToList();
            if (missing.Count > 0)
                return BackupStoreResult.Json(409, new BackupUploadIncompleteError { Needed = missing });

            // The whole file is read back from what the store holds, so a revision always restores whole.
            var stored = new Dictionary<string, (int Length, string Sha256)>(StringComparer.Ordinal);
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                foreach (var c in chunks)
                {
                    var sealedBytes = File.Exists(_paths.Chunk(c.chunk_key!)) ? await File.ReadAllBytesAsync(_paths.Chunk(c.chunk_key!), ct) : null;
                    var plain = sealedBytes is null ? null : Open(keys, "chunk|" + c.chunk_key, sealedBytes);
                    if (plain is null || plain.Length != c.len)
                        return BackupStoreResult.Json(409, new BackupUploadIncompleteError { Needed = [c.i] });
                    hash.AppendData(plain);
                    stored[c.chunk_key!] = (sealedBytes!.Length, BackupCrypto.Sha256Hex(sealedBytes));
                }
                if (Convert.ToHexStringLower(hash.GetHashAndReset()) != upload.file_sha256)
                    return BackupStoreResult.Fail(409, "digest_mismatch");
            }

            var now = Now;
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var file = await db.Files.SingleOrDefaultAsync(f => f.device_id == deviceId && f.path_key == upload.path_key, ct);
            if (file is null)
            {
                file = new BackupFileRecord
                {
                    file_uid = Guid.NewGuid(), device_id = deviceId, root_id = upload.root_id, path_key = upload.path_key,
                    created_at = now
                };
                db.Files.Add(file);
            }
            file.path_enc = upload.path_enc;
            file.deleted_at = null;
            file.updated_at = now;
            file.last_seq++;
            await db.SaveChangesAsync(ct);
            var revision = new BackupRevisionRecord
            {
                revision_uid = Guid.NewGuid(), file_id = file.file_id, device_id = deviceId, seq = file.last_seq,
                size = upload.size, mtime_ms = upload.mtime_ms, ctime_ms = upload.ctime_ms, attrs = upload.attrs,
                chunk_bytes = upload.chunk_bytes, file_sha256 = upload.file_sha256, chunk_count = upload.chunk_count,
                upload_id = upload.upload_id, committed_at = now
            };
            db.Revisions.Add(revision);
            await db.SaveChangesAsync(ct);
            db.RevisionChunks.AddRange(chunks.Select(c => new BackupRevisionChunkRecord
            {
                revision_id = revision.revision_id, i = c.i, chunk_key = c.chunk_key!, sha256 = c.sha256, len = c.len
            }));
            var keysUsed = stored.Keys.ToList();
            var registered = await db.Chunks.Where(c => keysUsed.Contains(c.chunk_key)).ToListAsync(ct);
            foreach (var known in registered)
            {
                known.state = BackupChunkRecord.StateLive;
                known.orphaned_at = null;
            }
            foreach (var (key, (length, sha)) in stored.Where(s => registered.All(r => r.chunk_key != s.Key)))
            {
                db.Chunks.Add(new BackupChunkRecord
                {
                    chunk_key = key, device_id = deviceId, size_plain = length - 28, size_stored = length,
                    stored_sha256 = sha, cloud_sha256 = sha, created_at = now
                });
            }
            file.current_revision_id = revision.revision_id;
            upload.state = BackupUploadRecord.StateCommitted;
            upload.file_id = file.file_id;
            upload.revision_id = revision.revision_id;
            upload.seq = revision.seq;
            upload.last_activity_at = now;
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            _state.RefreshSpace(await _catalog.ReservedBytesTotalAsync(ct));
            return BackupStoreResult.Ok(new BackupCommitResponse { FileId = file.file_id, RevisionId = revision.revision_id });
        });

    /// <summary>An upload's state: <c>open</c> with the chunks still needed, or how it ended.</summary>
    public Task<BackupStoreResult> UploadStatusAsync(Guid deviceId, string uploadId, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            if (await OpenUploadRowAsync(db, deviceId, uploadId, ct) is not { } upload)
                return BackupStoreResult.Fail(404, "not_found");
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Ok(new BackupUploadStatusResponse
            {
                State = upload.state,
                Needed = upload.state != BackupUploadRecord.StateOpen ? null
                    : await db.UploadChunks.Where(c => c.upload_id == upload.upload_id && c.needed && c.received_at == null)
                        .OrderBy(c => c.i).Select(c => c.i).ToListAsync(ct)
            });
        });

    /// <summary>Ends an open upload; the chunks it brought that nothing else holds are deleted.</summary>
    public Task<BackupStoreResult> AbortUploadAsync(Guid deviceId, string uploadId, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            if (await OpenUploadRowAsync(db, deviceId, uploadId, ct) is not { } upload)
                return BackupStoreResult.Fail(404, "not_found");
            if (upload.state == BackupUploadRecord.StateOpen)
            {
                upload.state = BackupUploadRecord.StateAborted;
                upload.last_activity_at = Now;
                var brought = await db.UploadChunks
                    .Where(c => c.upload_id == upload.upload_id && c.received_at != null
                                && !db.Chunks.Any(k => k.chunk_key == c.chunk_key)
                                && !db.UploadChunks.Any(o => o.chunk_key == c.chunk_key && o.upload_id != c.upload_id
                                    && o.received_at != null
                                    && db.Uploads.Any(u => u.upload_id == o.upload_id && u.state == BackupUploadRecord.StateOpen)))
                    .Select(c => c.chunk_key!).ToListAsync(ct);
                foreach (var key in brought)
                    File.Delete(_paths.Chunk(key));
            }
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Empty(204);
        });

    /// <summary>The device's upload by id, an open one past its time marked expired.</summary>
    private async Task<BackupUploadRecord?> OpenUploadRowAsync(BackupDbContext db, Guid deviceId, string uploadId, CancellationToken ct)
    {
        if (!TryId(uploadId, out var id))
            return null;
        var upload = await db.Uploads.SingleOrDefaultAsync(u => u.upload_id == id && u.device_id == deviceId, ct);
        if (upload is { state: BackupUploadRecord.StateOpen } && upload.expires_at <= Now)
            upload.state = BackupUploadRecord.StateExpired;
        return upload;
    }

    private static BackupStoreResult NotOpen(BackupUploadRecord upload) => upload.state switch
    {
        BackupUploadRecord.StateSuperseded => BackupStoreResult.Fail(409, "upload_superseded"),
        BackupUploadRecord.StateCommitted => BackupStoreResult.Fail(409, "upload_not_open"),
        _ => BackupStoreResult.Fail(410, "upload_expired")
    };

    private void WriteChunk(BackupStoreKeys keys, string chunkKey, byte[] bytes)
    {
        var path = _paths.Chunk(chunkKey);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, Seal(keys, "chunk|" + chunkKey, bytes));
        File.Move(temp, path, overwrite: true);
    }

    private static bool IsHash(string? text)
        => text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
