using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Interfaces;

/// <summary>Where each assigned package stands, as the tray shows it.</summary>
public interface IPackageActivityStore
{
    IReadOnlyList<PackageActivity> Snapshot();

    /// <summary>Starts over from the packages now assigned, keeping the state of those known before.</summary>
    void Reset(IEnumerable<PackageManifest> packages);

    void SetStatus(string? packageId, PackageStatus status);
}
