using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>The client's calls to its PM server on the LAN, and the server's address they go to.</summary>
public interface IServerApiClient
{
    /// <summary>The packages assigned to this client; null when the server gave no answer.</summary>
    Task<List<PackageManifest>?> GetPackagesAsync(CancellationToken ct = default);

    /// <summary>One package's details; null when the server gave none.</summary>
    Task<PackageServerDetails?> GetPackageDetailsAsync(string packageId, CancellationToken ct = default);

    /// <summary>Brings the package's files in its install folder up to the server's; false when that failed.</summary>
    Task<bool> SyncPackageFilesAsync(string packageId, string manifestJsonPath, PackageServerDetails details, CancellationToken ct = default);

    /// <summary>Sends the package results; true when the server took them.</summary>
    Task<bool> SendStatusResponseAsync(StatusRequest statusRequest, CancellationToken ct = default);

    /// <summary>The server's address (pinned, cached or discovered); null when no server answers.</summary>
    Task<string?> ResolveServerIpAsync(CancellationToken ct = default);
}
