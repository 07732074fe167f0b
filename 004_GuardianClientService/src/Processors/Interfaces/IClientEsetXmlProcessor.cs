using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

/// <summary>
/// Synchronises the pending Advanced Policy Configuration XML with the server when there are
/// differences.
/// </summary>
public interface IClientEsetXmlProcessor
{
    /// <summary>
    /// The token lets shutdown stop the sync.
    /// </summary>
    Task SyncAndAddClientXml(CancellationToken ct = default);

    /// <summary>The same for the pending device control XML.</summary>
    Task SyncDeviceControlXml(CancellationToken ct = default);
}
