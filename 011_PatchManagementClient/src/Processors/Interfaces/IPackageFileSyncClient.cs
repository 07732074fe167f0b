using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>Syncs a package's files in its install folder with the server's copy of them.</summary>
public interface IPackageFileSyncClient
{
    Task<bool> SyncFilesAsync(string serverIp, string hostname, string packageId, string manifestJsonPath,
        PackageServerDetails config, CancellationToken ct = default);
}
