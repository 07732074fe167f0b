using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>The store-wide questions to the backup catalogue: the store row, whether it holds data, what
/// open uploads still promise to write, and the deletion holds an administrator decides.</summary>
public interface IBackupCatalog
{
    Task<BackupStoreRecord?> StoreAsync(CancellationToken ct);
    Task<bool> HasDataAsync(CancellationToken ct);
    Task SaveStoreAsync(BackupStoreRecord store, CancellationToken ct);
    Task<long> ReservedBytesTotalAsync(CancellationToken ct);

    /// <summary>The open holds, of one device or (null) of all.</summary>
    Task<List<BackupHoldRecord>> OpenHoldsAsync(Guid? deviceId, CancellationToken ct);

    /// <summary>Releases (the held files are deleted, the root's generation moves) or rejects (the files
    /// stay) an open hold; false when no open hold has that id.</summary>
    Task<bool> DecideHoldAsync(Guid holdId, bool release, DateTime at, CancellationToken ct);
}

public sealed partial class BackupCatalog(IServiceScopeFactory scopes)
{
    public Task<BackupStoreRecord?> StoreAsync(CancellationToken ct)
        => WithAsync(db => db.Stores.AsNoTracking().SingleOrDefaultAsync(s => s.id == BackupStoreRecord.SingletonId, ct));

    public Task<bool> HasDataAsync(CancellationToken ct)
        => WithAsync(async db => await db.Revisions.AnyAsync(ct) || await db.Chunks.AnyAsync(ct));

    public Task SaveStoreAsync(BackupStoreRecord store, CancellationToken ct)
        => WithAsync(db =>
        {
            db.Stores.Update(store);
            return db.SaveChangesAsync(ct);
        });

    public Task<long> ReservedBytesTotalAsync(CancellationToken ct)
        => WithAsync(db => new PendingUploadBytesQuery(ct).SumPendingBytes(db));

    public Task<List<BackupHoldRecord>> OpenHoldsAsync(Guid? deviceId, CancellationToken ct)
        => WithAsync(db => db.Holds.AsNoTracking()
            .Where(h => h.state == BackupHoldRecord.StateOpen && (deviceId == null || h.device_id == deviceId))
            .OrderBy(h => h.created_at).ToListAsync(ct));

    public Task<bool> DecideHoldAsync(Guid holdId, bool release, DateTime at, CancellationToken ct)
        => WithAsync(async db =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var hold = await db.Holds.SingleOrDefaultAsync(h => h.hold_id == holdId && h.state == BackupHoldRecord.StateOpen, ct);
            var root = hold is null ? null
                : await db.Roots.SingleOrDefaultAsync(r => r.device_id == hold.device_id && r.root_id == hold.root_id, ct);
            if (hold is null || root is null)
                return false;
            hold.state = release ? BackupHoldRecord.StateReleased : BackupHoldRecord.StateRejected;
            hold.decided_at = at;
            if (release)
            {
                var held = db.HoldItems.Where(i => i.hold_id == holdId).Select(i => i.file_id);
                await db.Files.Where(f => f.device_id == hold.device_id && held.Contains(f.file_id) && f.deleted_at == null)
                    .ExecuteUpdateAsync(s => s.SetProperty(f => f.deleted_at, at).SetProperty(f => f.updated_at, at), ct);
                root.generation++;
                root.updated_at = at;
            }
            // A batch sent again under its id is answered as decided now: applied at the new generation.
            await db.ChangeBatches.Where(b => b.hold_id == holdId)
                .ExecuteUpdateAsync(s => s.SetProperty(b => b.generation, root.generation), ct);
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return true;
        });

    private async Task<T> WithAsync<T>(Func<BackupDbContext, Task<T>> work)
    {
        await using var scope = scopes.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<BackupDbContext>());
    }

    private sealed partial class PendingUploadBytesQuery
    {
        private readonly CancellationToken ct;

        internal PendingUploadBytesQuery(CancellationToken ct) => this.ct = ct;
    }
}
