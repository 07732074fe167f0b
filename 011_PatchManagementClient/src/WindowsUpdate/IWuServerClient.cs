using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>The client's Windows Update calls to its PM server on the LAN.</summary>
public interface IWuServerClient
{
    /// <summary>Posts the host's inventory; every failure comes back as an outcome, only cancellation throws.</summary>
    Task<WuLanResult> PostInventoryAsync(string serverIp, WuHostInventory inventory, CancellationToken ct);
}
