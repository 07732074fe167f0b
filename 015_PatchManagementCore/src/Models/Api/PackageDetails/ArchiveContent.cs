namespace Patch.Management.Core.Models.Api.PackageDetails;

/// <summary>One file of a package, with its SHA-256 and where to download it.</summary>
public class ArchiveContent
{
    public string? filename { get; set; }
    public string? filesha256 { get; set; }
    public string? download_url { get; set; }
}
