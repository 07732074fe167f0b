namespace Patch.Management.Core.Models.Api.PackageDetails;

/// <summary>A package as the platform describes it and the server stores it (table Packages).</summary>
public class PackageDetailsData
{
    public string? id { get; set; }
    public string? name { get; set; }
    public string? version { get; set; }
    public string? package_type { get; set; }
    public string? download_url { get; set; }
    public IList<string>? download_urls { get; set; }
    public string? download_username { get; set; }
    public string? download_password { get; set; }
    public Details? details { get; set; }
    public List<ArchiveContent>? archive_contents { get; set; }
    public List<Command>? install_steps { get; set; }
    public List<Command>? update_steps { get; set; }
    public List<Command>? remove_steps { get; set; }
    public Clients? clients { get; set; }
    public string? origin { get; set; }
    public bool active { get; set; }
    public DateTime created_at { get; set; }
    public DateTime? time_stamp { get; set; }
}
