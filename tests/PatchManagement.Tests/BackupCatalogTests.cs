using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.EFCore.Backup;

namespace PatchManagement.Tests;

public sealed class BackupCatalogTests : IDisposable
{
    private readonly PmDatabase _db = new();
    private readonly Guid _device = Guid.NewGuid(), _root = Guid.NewGuid();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task CatalogueHoldsOneDevicePerKeyAndOneOpenUploadPerPath()
    {
        var now = DateTime.UtcNow;
        await Save(new BackupStoreRecord { id = BackupStoreRecord.SingletonId, store_id = Guid.NewGuid(), created_at = now, key_id = "0123456789abcdef" },
                   Device(_device, "k1"),
                   new BackupRootRecord { device_id = _device, root_id = _root, created_at = now, updated_at = now },
                   Upload());
        // A key thumbprint enrols one device only; a path has one open upload at a time.
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(Device(Guid.NewGuid(), "k1")));
        await Assert.ThrowsAsync<DbUpdateException>(() => Save(Upload()));

        using (var scope = _db.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
            await context.Uploads.ExecuteUpdateAsync(u => u.SetProperty(x => x.state, BackupUploadRecord.StateCommitted));
        }
        await Save(Upload());

        using var read = _db.Services.CreateScope();
        var catalog = read.ServiceProvider.GetRequiredService<BackupDbContext>();
        Assert.Equal(2, await catalog.Uploads.CountAsync(u => u.device_id == _device && u.path_key == new string('1', 64)));
        Assert.Equal("0123456789abcdef", (await catalog.Stores.SingleAsync()).key_id);
    }

    private async Task Save(params object[] records)
    {
        using var scope = _db.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<BackupDbContext>();
        context.AddRange(records);
        await context.SaveChangesAsync();
    }

    private static BackupDeviceRecord Device(Guid id, string key) => new()
    {
        device_id = id, kx_pub = [1], key_thumbprint = key.PadRight(64, '0'), machine_fingerprint = new string('f', 64),
        machine_uid = Guid.NewGuid(), hostname = "pc1", agent_version = "1.0", enrolled_at = DateTime.UtcNow
    };

    private BackupUploadRecord Upload() => new()
    {
        upload_id = Guid.NewGuid(), device_id = _device, root_id = _root, path_key = new string('1', 64), path_enc = [2],
        file_sha256 = new string('e', 64), created_at = DateTime.UtcNow, last_activity_at = DateTime.UtcNow, expires_at = DateTime.UtcNow.AddHours(1)
    };
}
