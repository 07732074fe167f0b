using Microsoft.Extensions.Logging;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>The administrator's backup actions, shared by the <c>--backup-*</c> switches and the admin
/// pipe. Each answers <c>accepted</c> when it changed something, else the reason it did not; the caller
/// audits the answer.</summary>
public sealed class BackupAdminActions
{
    public const string Accepted = "accepted";

    private readonly IBackupDeviceRepository _devices;
    private readonly IBackupCatalog? _catalog;
    private readonly TimeProvider _time;
    private readonly ILogger? _logger;

    /// <param name="catalog">The store's catalogue, for the deletion holds; null where no store runs (the switches).</param>
    public BackupAdminActions(IBackupDeviceRepository devices, IBackupCatalog? catalog, TimeProvider time, ILogger? logger)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _catalog = catalog;
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger;
    }

    public async Task<string> ApproveAsync(Guid deviceId, CancellationToken ct)
        => Done(await _devices.SetStatusAsync(deviceId, s => s == BackupDeviceRecord.StatusPending,
            BackupDeviceRecord.StatusActive, Now, ct), "approved", deviceId);

    public async Task<string> RevokeAsync(Guid deviceId, CancellationToken ct)
        => Done(await _devices.SetStatusAsync(deviceId, s => s != BackupDeviceRecord.StatusRevoked,
            BackupDeviceRecord.StatusRevoked, Now, ct), "revoked", deviceId);

    public async Task<string> AdoptAsync(Guid pendingId, Guid oldId, CancellationToken ct)
        => Done(await _devices.AdoptAsync(pendingId, oldId, Now, ct), "device " + oldId.ToString("D") + " adopted the key of", pendingId);

    /// <summary>Releases (applies the held deletions) or rejects (keeps the files) one open hold.</summary>
    public async Task<string> DecideHoldAsync(Guid holdId, bool release, CancellationToken ct)
    {
        if (_catalog is null)
            return "backup_unavailable";
        return Done(await _catalog.DecideHoldAsync(holdId, release, Now, ct), release ? "hold released" : "hold rejected", holdId);
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    private string Done(bool done, string what, Guid id)
    {
        if (done)
            _logger?.LogInformation("Backup: {What} {Id}", what, id);
        return done ? Accepted : "not_found";
    }
}
