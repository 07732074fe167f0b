using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Backup;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>
/// The backup store behind the device routes: the catalogue (<see cref="BackupDbContext"/>) and the sealed
/// chunk files of the store folder. Paths, root names and chunks are kept sealed under the store's data key
/// and named by keyed hashes under its index key, so neither the catalogue nor the folder shows what a
/// device backed up. Every call answers a <see cref="BackupStoreResult"/> for one device.
/// </summary>
public sealed partial class BackupStoreService
{
    private const int PageSize = 100;
    private const int MaxRoots = 64;
    private const int MaxReports = 100;

    private readonly IServiceScopeFactory _scopes;
    private readonly BackupStoreState _state;
    private readonly BackupStorePaths _paths;
    private readonly IBackupCatalog _catalog;
    private readonly BackupStoreSettings _settings;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupStoreService> _logger;
    private readonly BackupPolicyResponse _policy;

    public BackupStoreService(IServiceScopeFactory scopes, BackupStoreState state, BackupStorePaths paths,
        IBackupCatalog catalog, BackupStoreSettings settings, TimeProvider time, ILogger<BackupStoreService> logger)
    {
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _policy = Policy(settings);
    }

    /// <summary>The etag of the policy the devices are given; the settings are read once at start, so it
    /// changes with a restart that brings other settings.</summary>
    public string PolicyEtag => _policy.Etag!;

    /// <summary>The device's open holds, its quota and the store state, as <c>me</c> tells them.</summary>
    public async Task<(List<BackupHold> Holds, BackupQuota Quota, string State)> MeAsync(Guid deviceId, CancellationToken ct)
    {
        var holds = await _catalog.OpenHoldsAsync(deviceId, ct);
        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        var used = await db.Chunks.Where(c => c.device_id == deviceId && c.state == BackupChunkRecord.StateLive)
            .SumAsync(c => (long)c.size_plain, ct);
        return (holds.Select(h => new BackupHold
        {
            HoldId = h.hold_id.ToString("D"), RootId = h.root_id.ToString("D"), Kind = h.kind
        }).ToList(), new BackupQuota { Bytes = null, Used = used }, _state.WireState);
    }

    /// <summary>The policy; 304 with no body when the device already holds <paramref name="etag"/>.</summary>
    public BackupStoreResult PolicyFor(string? etag)
        => etag == _policy.Etag ? BackupStoreResult.Empty(304) : BackupStoreResult.Ok(_policy);

    /// <summary>Registers the device's active roots; each new one starts at generation 1.</summary>
    public Task<BackupStoreResult> RootsAsync(Guid deviceId, BackupRootsRequest request, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (request.Roots is not { Count: > 0 and <= MaxRoots } roots || roots.Any(r => r is null
                    || !BackupObjectKey.IsUuid(r.RootId)
                    || r.Kind is not (BackupRootRecord.KindFixed or BackupRootRecord.KindKnownFolder)
                    || (r.DisplayName is not null && !BackupPathRules.IsDisplayText(r.DisplayName, 256))
                    || (r.OwnerName is not null && !BackupPathRules.IsDisplayText(r.OwnerName, 256)))
                || roots.Select(r => r.RootId).Distinct().Count() != roots.Count)
                return Invalid();
            var now = Now;
            var answer = new BackupRootsResponse { Roots = [] };
            foreach (var given in roots)
            {
                var rootId = Guid.ParseExact(given.RootId, "D");
                var root = await db.Roots.SingleOrDefaultAsync(r => r.device_id == deviceId && r.root_id == rootId, ct);
                if (root is null)
                {
                    root = new BackupRootRecord { device_id = deviceId, root_id = rootId, generation = 1, created_at = now };
                    db.Roots.Add(root);
                }
                root.kind = given.Kind;
                root.display_name_enc = SealText(keys, "root|" + deviceId + "|" + rootId, given.DisplayName);
                root.owner_name_enc = SealText(keys, "owner|" + deviceId + "|" + rootId, given.OwnerName);
                root.updated_at = now;
                answer.Roots.Add(new BackupRootGeneration { RootId = given.RootId, Generation = root.generation });
            }
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Ok(answer);
        });

    /// <summary>The device's roots as the catalogue holds them, their names opened (the admin pipe's <c>roots</c>).</summary>
    public Task<BackupStoreResult> DeviceRootsAsync(Guid deviceId, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            var roots = await db.Roots.AsNoTracking().Where(r => r.device_id == deviceId).OrderBy(r => r.created_at).ToListAsync(ct);
            return BackupStoreResult.Ok(roots.Select(r => new BackupAdminRoot
            {
                RootId = r.root_id.ToString("D"), Kind = r.kind,
                DisplayName = OpenText(keys, "root|" + deviceId + "|" + r.root_id, r.display_name_enc),
                OwnerName = OpenText(keys, "owner|" + deviceId + "|" + r.root_id, r.owner_name_enc)
            }).ToList());
        });

    /// <summary>One page of the live files the server holds of a root, by file id.</summary>
    public Task<BackupStoreResult> FilesAsync(Guid deviceId, string rootId, long after, int limit, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (await RootAsync(db, deviceId, rootId, ct) is not { } root)
                return BackupStoreResult.Fail(404, "invalid_root");
            if (after < 0 || limit is < 1 or > 1000)
                return Invalid();
            var files = await db.Files.AsNoTracking()
                .Where(f => f.device_id == deviceId && f.root_id == root.root_id && f.deleted_at == null
                            && f.current_revision_id != null && f.file_id > after)
                .Join(db.Revisions, f => f.current_revision_id, r => r.revision_id, (f, r) => new { f, r })
                .OrderBy(x => x.f.file_id).Take(limit).ToListAsync(ct);
            return BackupStoreResult.Ok(new BackupFilesResponse
            {
                Generation = root.generation,
                Items = files.Select(x => new BackupFileItem
                {
                    FileId = x.f.file_id, Path = OpenPath(keys, x.f), Size = x.r.size, MtimeMs = x.r.mtime_ms
                }).ToList(),
                NextAfter = files.Count == limit ? files[^1].f.file_id : null
            });
        });

    /// <summary>
    /// One batch of files gone from a root. Applied (200, the root's generation moves) unless the deletion
    /// guard holds it (202, one hold an administrator decides). A batch sent again under its id is answered
    /// as it was decided.
    /// </summary>
    public Task<BackupStoreResult> ChangesAsync(Guid deviceId, BackupChangesRequest request, CancellationToken ct)
        => WithStoreAsync(async (db, keys) =>
        {
            if (await RootAsync(db, deviceId, request.RootId, ct) is not { } root)
                return BackupStoreResult.Fail(404, "invalid_root");
            if ((request.BatchId is not null && !BackupObjectKey.IsUuid(request.BatchId))
                || request.Tombstones is not { Count: <= 1000 } tombstones
                || tombstones.Any(t => t is null || (t.FileId is null && !BackupPathRules.TryValidate(t.Path, out _))))
                return Invalid();
            var batchId = request.BatchId is null ? Guid.NewGuid() : Guid.ParseExact(request.BatchId, "D");
            var known = await db.ChangeBatches.AsNoTracking()
                .SingleOrDefaultAsync(b => b.device_id == deviceId && b.batch_id == batchId, ct);
            if (known is not null)
                return await BatchAnswerAsync(db, known, ct);

            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var byId = tombstones.Where(t => t.FileId is not null).Select(t => t.FileId!.Value).ToList();
            var byKey = tombstones.Where(t => t.FileId is null)
                .Select(t => PathKey(keys, deviceId, root.root_id, t.Path!)).ToList();
            var live = db.Files.Where(f => f.device_id == deviceId && f.root_id == root.root_id && f.deleted_at == null);
            var candidates = await live.Where(f => byId.Contains(f.file_id) || byKey.Contains(f.path_key)).ToListAsync(ct);
            var now = Now;
            var decision = BackupDeletionGuard.Decide(request.RootState, await live.CountAsync(ct), candidates.Count,
                await db.Files.CountAsync(f => f.device_id == deviceId && f.root_id == root.root_id
                                               && f.deleted_at > now.AddHours(-24), ct));
            var batch = new BackupChangeBatchRecord
            {
                device_id = deviceId, batch_id = batchId, root_id = root.root_id, acked = tombstones.Count,
                applied = decision == BackupDeletionDecision.Apply ? candidates.Count : 0, created_at = now
            };
            if (decision == BackupDeletionDecision.Apply)
            {
                foreach (var file in candidates)
                    file.deleted_at = file.updated_at = now;
                root.generation++;
                root.updated_at = now;
            }
            else
            {
                var hold = new BackupHoldRecord
                {
                    hold_id = Guid.NewGuid(), device_id = deviceId, root_id = root.root_id, created_at = now,
                    kind = decision == BackupDeletionDecision.HoldRootMissing
                        ? BackupHoldRecord.KindRootMissing : BackupHoldRecord.KindMassDelete,
                    live_count = await live.CountAsync(ct)
                };
                db.Holds.Add(hold);
                var absent = tombstones.Where(t => t.FileId is not null).GroupBy(t => t.FileId!.Value)
                    .ToDictionary(g => g.Key, g => g.First().AbsentSinceMs);
                db.HoldItems.AddRange(candidates.Select(f => new BackupHoldItemRecord
                {
                    hold_id = hold.hold_id, file_id = f.file_id, held_at = now,
                    absent_since_ms = absent.TryGetValue(f.file_id, out var ms) ? ms : 0
                }));
                batch.hold_id = hold.hold_id;
                _logger.LogWarning("Backup: device {DeviceId} root {RootId}: {Count} deletion(s) held ({Kind}) until an administrator decides",
                    deviceId, root.root_id, candidates.Count, hold.kind);
            }
            batch.generation = root.generation;
            db.ChangeBatches.Add(batch);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return await BatchAnswerAsync(db, batch, ct);
        });

    /// <summary>Keeps the finished runs the device reports; answers the run ids now held.</summary>
    public Task<BackupStoreResult> ReportsAsync(Guid deviceId, BackupReportsRequest request, CancellationToken ct)
        => WithDbAsync(async db =>
        {
            if (request.Reports is not { Count: > 0 and <= MaxReports } reports
                || reports.Any(r => r is null || !BackupObjectKey.IsUuid(r.RunId)
                                    || r.Outcome is not ("ok" or "partial" or "failed" or "cancelled")))
                return Invalid();
            var ids = reports.Select(r => Guid.ParseExact(r.RunId, "D")).ToList();
            var held = await db.Reports.Where(r => r.device_id == deviceId && ids.Contains(r.run_id))
                .Select(r => r.run_id).ToListAsync(ct);
            foreach (var r in reports.Where(r => !held.Contains(Guid.ParseExact(r.RunId, "D"))).DistinctBy(r => r.RunId))
            {
                db.Reports.Add(new BackupReportRecord
                {
                    device_id = deviceId, run_id = Guid.ParseExact(r.RunId, "D"), started_ms = r.StartedMs,
                    ended_ms = r.EndedMs, outcome = r.Outcome, files_scanned = r.FilesScanned,
                    files_uploaded = r.FilesUploaded, bytes_sent = r.BytesSent, locked = r.Locked,
                    unreadable = r.Unreadable, hard_linked = r.HardLinked, errors = r.Errors, received_at = Now
                });
            }
            await db.SaveChangesAsync(ct);
            return BackupStoreResult.Ok(new BackupReportsResponse { Acked = reports.Select(r => r.RunId).Distinct().ToList() });
        });

    private static async Task<BackupStoreResult> BatchAnswerAsync(BackupDbContext db, BackupChangeBatchRecord batch, CancellationToken ct)
    {
        var open = batch.hold_id is { } holdId
                   && await db.Holds.AnyAsync(h => h.hold_id == holdId && h.state == BackupHoldRecord.StateOpen, ct);
        return open
            ? BackupStoreResult.Json(202, new BackupChangesHeldResponse { Held = true, HoldId = batch.hold_id!.Value.ToString("D") })
            : BackupStoreResult.Ok(new BackupChangesResponse { Generation = batch.generation });
    }

    // ---- the policy ----

    /// <summary>The policy the devices are given, from the administrator settings; what it leaves out the
    /// device fills with its own defaults.</summary>
    private static BackupPolicyResponse Policy(BackupStoreSettings settings)
    {
        var policy = new BackupPolicy
        {
            Roots = new[] { "documents", "desktop", "pictures" }.Select(f => new BackupPolicyRoot { Kind = BackupRootRecord.KindKnownFolder, Folder = f }).ToList(),
            MaxFileBytes = settings.MaxFileBytes,
            AllowUserBackupNow = settings.AllowUserBackupNow,
            AllowUserExclusions = settings.AllowUserExclusions,
            AllowUserPauseMaxMin = settings.AllowUserPauseMaxMin,
            RestoreModes = settings.AllowUserReplace ? ["copy", "replace"] : ["copy"],
            DeletedKeepDays = BackupRetentionValues.Defaults.DeletedKeepDays
        };
        return new BackupPolicyResponse { Etag = BackupCrypto.Sha256Hex(BackupJson.Serialize(policy))[..32], Policy = policy };
    }

    // ---- shared ----

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    private static BackupStoreResult Invalid() => BackupStoreResult.Fail(400, "invalid_request");

    /// <summary>Runs <paramref name="work"/> on a usable store: keys loaded, folder trusted.</summary>
    private Task<BackupStoreResult> WithStoreAsync(Func<BackupDbContext, BackupStoreKeys, Task<BackupStoreResult>> work)
    {
        var keys = _state.Keys;
        return keys is null
            ? Task.FromResult(BackupStoreResult.Fail(503, "backup_unavailable", TimeSpan.FromMinutes(5)))
            : WithDbAsync(db => work(db, keys));
    }

    private async Task<BackupStoreResult> WithDbAsync(Func<BackupDbContext, Task<BackupStoreResult>> work)
    {
        await using var scope = _scopes.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<BackupDbContext>()).CatchRefused();
    }

    private static async Task<BackupRootRecord?> RootAsync(BackupDbContext db, Guid deviceId, string? rootId, CancellationToken ct)
    {
        if (!BackupObjectKey.IsUuid(rootId))
            return null;
        var id = Guid.ParseExact(rootId!, "D");
        return await db.Roots.SingleOrDefaultAsync(r => r.device_id == deviceId && r.root_id == id, ct);
    }

    private static bool TryId(string? text, out Guid id)
    {
        id = default;
        return BackupObjectKey.IsUuid(text) && Guid.TryParseExact(text, "D", out id);
    }

    // ---- naming and sealing under the store keys ----

    private static string Name(BackupStoreKeys keys, string text)
        => Convert.ToHexStringLower(HMACSHA256.HashData(keys.IndexKey, Encoding.UTF8.GetBytes(text)));

    private static string PathKey(BackupStoreKeys keys, Guid deviceId, Guid rootId, string path)
        => Name(keys, "path|" + deviceId.ToString("D") + "|" + rootId.ToString("D") + "|" + BackupPathRules.KeyForm(path));

    private static string ChunkKey(BackupStoreKeys keys, Guid deviceId, string sha256)
        => Name(keys, "chunk|" + deviceId.ToString("D") + "|" + sha256);

    private static byte[] SealPath(BackupStoreKeys keys, Guid deviceId, Guid rootId, string path)
        => Seal(keys, "path|" + deviceId.ToString("D") + "|" + rootId.ToString("D"), Encoding.UTF8.GetBytes(path));

    private static string OpenPath(BackupStoreKeys keys, BackupFileRecord file)
        => Encoding.UTF8.GetString(Open(keys, "path|" + file.device_id.ToString("D") + "|" + file.root_id.ToString("D"), file.path_enc!)
            ?? throw new BackupRefusedException(BackupStoreResult.Fail(503, "backup_unavailable")));

    private static byte[]? SealText(BackupStoreKeys keys, string purpose, string? text)
        => text is null ? null : Seal(keys, purpose, Encoding.UTF8.GetBytes(text));

    private static string? OpenText(BackupStoreKeys keys, string purpose, byte[]? sealedText)
        => sealedText is null || Open(keys, purpose, sealedText) is not { } plain ? null : Encoding.UTF8.GetString(plain);

    private static byte[] Seal(BackupStoreKeys keys, string purpose, byte[] plaintext)
        => BackupCrypto.Seal(keys.DataKey, plaintext, Encoding.UTF8.GetBytes(purpose));

    private static byte[]? Open(BackupStoreKeys keys, string purpose, byte[] sealedBytes)
        => BackupCrypto.Open(keys.DataKey, sealedBytes, Encoding.UTF8.GetBytes(purpose));

    private static long Ms(DateTime utc) => new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);
}
