using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Core.Models.Api;

/// <summary>The platform's package catalogue (<c>/package</c>).</summary>
public class PackageResponse
{
    public List<PackageDetailsData>? data { get; set; }
}
