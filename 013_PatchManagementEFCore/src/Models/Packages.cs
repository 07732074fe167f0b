/*
 * Entity describing one package: its identity and version, install, update and remove step text,
 * download locations and credentials, target clients and origin, plus an active flag.
 * PackagesRepository filters on the inherited id, is_deleted and updated_at.
 */
namespace Patch.Management.EFCore.Models;

public class Packages : BaseModel
{
    public string? package_id { get; set; }
    public string? name { get; set; }
    public string? version { get; set; }
    public string? archive_contents { get; set; }
    public string? package_type { get; set; }
    public string? install_steps { get; set; }
    public string? update_steps { get; set; }
    public string? remove_steps { get; set; }
    public string? details { get; set; }
    public string? download_url { get; set; }
    public string? download_urls { get; set; }
    public string? download_username { get; set; }
    public string? download_password { get; set; }
    public string? clients { get; set; }
    public string? origin { get; set; }
    public bool is_active { get; set; }
    public DateTime? time_stamp { get; set; }
}
