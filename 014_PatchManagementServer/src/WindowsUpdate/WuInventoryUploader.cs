using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.Timing;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Sends the hosts' stored WU inventories to the cloud (<c>/wu/inventory</c>) while the policy's
/// inventory gate is open: the inventories that changed since they were last taken ("delta"), and once
/// a <see cref="ServerTimings.WuInventoryFullInterval"/> every host seen within <see cref="FullWindow"/>
/// ("full"). An inventory counts as sent only once the cloud took the batch that carried it.
/// </summary>
public sealed class WuInventoryUploader(WuDbReadyState ready, WuServerState state, IWuHostInventoryRepository inventories,
    IWuApiClient api, WuClock clock, ILogger<WuInventoryUploader> logger)
{
    internal const int BatchSize = 200;
    internal const int MaxBatchesPerRun = 20;
    internal static readonly TimeSpan FullWindow = TimeSpan.FromDays(30);

    /// <returns>How the last call ended, or null when nothing was sent.</returns>
    public async Task<WuApiStatus?> RunAsync(CancellationToken ct)
    {
        if (!ready.IsReady)
            return null;
        if (!state.InventoryEnabled)
        {
            logger.LogDebug("WU inventory upload skipped: the policy's inventory gate is closed");
            return null;
        }

        var now = clock.UtcNow;
        var full = state.Policy?.inventory_full_at is not { } last || now - last >= ServerTimings.WuInventoryFullInterval;
        WuApiStatus? status = null;
        string? after = null;
        for (var batch = 0; batch < MaxBatchesPerRun; batch++)
        {
            var page = full
                ? await inventories.GetPageAsync(after, BatchSize, now - FullWindow, ct)
                : await inventories.GetUnsyncedAsync(BatchSize, ct);
            // A full snapshot goes up even without hosts: the cloud then knows there are none.
            if (page.Count == 0 && (!full || batch > 0))
                break;
            var result = await api.PostInventoryAsync(new WuCloudInventoryRequest
            {
                Mode = full ? "full" : "delta",
                Hosts = page.Select(Host).ToList(),
            }, ct);
            status = result.Status;
            if (status != WuApiStatus.Ok)
            {
                logger.LogDebug("WU inventory upload stopped: {Status} ({Reason})", status, result.Reason ?? result.HttpStatus?.ToString());
                return status;
            }
            await inventories.MarkSyncedAsync(page.Select(r => (r.hostname!, r.hash!)).ToList(), ct);
            if (page.Count < BatchSize)
            {
                if (full)
                    await state.UpdateAsync(p => p.inventory_full_at = now, ct);
                break;
            }
            after = page[^1].hostname;
        }
        return status;
    }

    private static WuCloudHostInventory Host(WuHostInventoryRecord record) => new()
    {
        Hostname = record.hostname,
        Hash = record.hash,
        ObservedAt = record.observed_at,
        Inventory = record.json is { } json ? JsonDocument.Parse(json).RootElement.Clone() : null,
    };
}
