using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>The backup store's identity in the catalogue: the one store row, made with a new store id the
/// first time the schema is ready.</summary>
public sealed class BackupServerState(IServiceScopeFactory scopes, TimeProvider time)
{
    public async Task EnsureStoreIdAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        if (await db.Stores.AnyAsync(s => s.id == BackupStoreRecord.SingletonId, ct))
            return;
        var now = time.GetUtcNow().UtcDateTime;
        // No key id until the store's keys are first usable (BackupStoreState records it then).
        db.Stores.Add(new BackupStoreRecord
        {
            id = BackupStoreRecord.SingletonId, store_id = Guid.NewGuid(), created_at = now, key_id = null!, updated_at = now
        });
        await db.SaveChangesAsync(ct);
    }
}

public interface IBackupSchemaMigrator
{
    Task MigrateAsync(CancellationToken ct);
}

/// <summary>Brings the backup schema to the model, under its own history table.</summary>
public sealed class BackupSchemaMigrator(IServiceScopeFactory scopes) : IBackupSchemaMigrator
{
    public async Task MigrateAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        db.Database.SetCommandTimeout(Database.DbBootstrapHostedService.MigrationCommandTimeout);
        await Database.MigrationHistoryTable.EnsureAsync(db, ct);
        await db.Database.MigrateAsync(ct);
    }
}
