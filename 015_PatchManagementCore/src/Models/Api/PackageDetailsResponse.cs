using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Core.Models.Api;

/// <summary>One package with its files (<c>/package/{id}</c>); <see cref="data"/> is null when the platform has none.</summary>
public class PackageDetailsResponse
{
    public PackageDetailsData? data { get; set; }
}
