using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>The enrolled backup devices, as the device auth, the enrollment and the administrator's
/// device actions read and change them.</summary>
public interface IBackupDeviceRepository
{
    Task<BackupDeviceRecord?> FindAsync(Guid deviceId, CancellationToken ct);
    Task<BackupDeviceRecord?> FindByThumbprintAsync(string keyThumbprint, CancellationToken ct);
    Task<List<BackupDeviceRecord>> ListAsync(CancellationToken ct);
    Task<int> CountPendingSinceAsync(DateTime since, CancellationToken ct);

    /// <summary>Stores a new device; a key or id already stored throws <see cref="BackupDeviceConflictException"/>.</summary>
    Task AddAsync(BackupDeviceRecord device, CancellationToken ct);
    Task TouchAsync(Guid deviceId, DateTime seenAt, CancellationToken ct);

    /// <summary>Moves the device from <paramref name="from"/> to <paramref name="to"/>; false when it is not in that state.</summary>
    Task<bool> SetStatusAsync(Guid deviceId, Func<string, bool> from, string to, DateTime at, CancellationToken ct);

    /// <summary>The old device takes the pending device's key and machine facts and becomes active; the
    /// pending row goes. False when the first is not pending or the second is not another device.</summary>
    Task<bool> AdoptAsync(Guid pendingId, Guid oldId, DateTime at, CancellationToken ct);
}

/// <summary><see cref="IBackupDeviceRepository"/> over the backup catalogue, one context per call.</summary>
public sealed class BackupDeviceRepository(IServiceProvider services) : IBackupDeviceRepository
{
    public Task<BackupDeviceRecord?> FindAsync(Guid deviceId, CancellationToken ct)
        => ReadAsync(db => db.Devices.AsNoTracking().SingleOrDefaultAsync(d => d.device_id == deviceId, ct));

    public Task<BackupDeviceRecord?> FindByThumbprintAsync(string keyThumbprint, CancellationToken ct)
        => ReadAsync(db => db.Devices.AsNoTracking().SingleOrDefaultAsync(d => d.key_thumbprint == keyThumbprint, ct));

    public Task<List<BackupDeviceRecord>> ListAsync(CancellationToken ct)
        => ReadAsync(db => db.Devices.AsNoTracking().OrderBy(d => d.enrolled_at).ThenBy(d => d.device_id).ToListAsync(ct));

    public Task<int> CountPendingSinceAsync(DateTime since, CancellationToken ct)
        => ReadAsync(db => db.Devices.CountAsync(d => d.status == BackupDeviceRecord.StatusPending && d.enrolled_at >= since, ct));

    public async Task AddAsync(BackupDeviceRecord device, CancellationToken ct)
    {
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        db.Devices.Add(device);
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException e) when (e.InnerException is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation })
        {
            throw new BackupDeviceConflictException(e);
        }
    }

    public Task TouchAsync(Guid deviceId, DateTime seenAt, CancellationToken ct)
        => ReadAsync(db => db.Devices.Where(d => d.device_id == deviceId)
            .ExecuteUpdateAsync(s => s.SetProperty(d => d.last_seen_at, seenAt), ct));

    public async Task<bool> SetStatusAsync(Guid deviceId, Func<string, bool> from, string to, DateTime at, CancellationToken ct)
    {
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        var device = await db.Devices.SingleOrDefaultAsync(d => d.device_id == deviceId, ct);
        if (device is null || !from(device.status))
            return false;
        device.status = to;
        if (to == BackupDeviceRecord.StatusActive) device.approved_at = at;
        if (to == BackupDeviceRecord.StatusRevoked) device.revoked_at = at;
        await db.SaveChangesAsync(ct);
        return true;
    }

    public async Task<bool> AdoptAsync(Guid pendingId, Guid oldId, DateTime at, CancellationToken ct)
    {
        if (pendingId == oldId)
            return false;
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var pending = await db.Devices.SingleOrDefaultAsync(d => d.device_id == pendingId, ct);
        var old = await db.Devices.SingleOrDefaultAsync(d => d.device_id == oldId, ct);
        if (pending is null || old is null || pending.status != BackupDeviceRecord.StatusPending)
            return false;
        // The pending row goes first: its key thumbprint is unique and moves to the old row.
        db.Devices.Remove(pending);
        await db.SaveChangesAsync(ct);
        old.kx_pub = pending.kx_pub;
        old.key_thumbprint = pending.key_thumbprint;
        old.machine_fingerprint = pending.machine_fingerprint;
        old.machine_uid = pending.machine_uid;
        old.hostname = pending.hostname;
        old.agent_version = pending.agent_version;
        old.status = BackupDeviceRecord.StatusActive;
        old.approved_at = at;
        old.revoked_at = null;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return true;
    }

    private async Task<T> ReadAsync<T>(Func<BackupDbContext, Task<T>> query)
    {
        await using var scope = services.CreateAsyncScope();
        return await query(scope.ServiceProvider.GetRequiredService<BackupDbContext>());
    }
}
