namespace Patch.Management.Core.Models.Api;

/// <summary>One package the PM server lists for a client.</summary>
public class PackageManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
