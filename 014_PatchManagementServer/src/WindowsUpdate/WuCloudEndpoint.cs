using Patch.Management.Core.Helpers.Endpoint;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// WU (v1) cloud endpoint taken from <see cref="IPmBackends"/>.
/// </summary>
public sealed class WuCloudEndpoint : IWuCloudEndpoint
{
    private readonly IPmBackends _backends;

    public WuCloudEndpoint(IPmBackends backends) => _backends = backends;

    /// <summary>
    /// Read from the backends on every access, not cached, so changes to the backends are picked
    /// up.
    /// </summary>
    public string ApiBase => _backends.WindowsUpdate.ApiBase;

    public bool IsSeparate => PmBackendRouting.WindowsUpdateIsSeparate(_backends);
}
