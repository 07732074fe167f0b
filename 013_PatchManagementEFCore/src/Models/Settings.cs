/*
 * Settings entity holding sync intervals and the API domain, mapped both to a database table and
 * to JSON under explicit names. SettingsRepository reads the lowest-Id row and seeds second-based
 * defaults when the table is empty.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Patch.Management.EFCore.Models;

public class Settings
{
    /// <summary>
    /// The database generates this key, and it is left out of JSON so serialized settings carry
    /// only configuration values.
    /// </summary>
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    [JsonIgnore]
    public int Id { get; set; }
    /// <summary>
    /// Each JSON name is pinned to the current property name, so renaming a C# property keeps the
    /// wire name unchanged.
    /// </summary>
    [JsonPropertyName("SyncFilesJobsInterval")]
    public int SyncFilesJobsInterval { get; set; }
    [JsonPropertyName("SyncApiPackageInterval")]
    public int SyncApiPackageInterval { get; set; }
    [JsonPropertyName("SyncCredentialsInterval")]
    public int SyncCredentialsInterval { get; set; }
    [JsonPropertyName("SyncJsonManifestPackageInterval")]
    public int SyncJsonManifestPackageInterval { get; set; }
    [JsonPropertyName("PortITapiDomain")]
    public string? PortITapiDomain { get; set; }
    [JsonPropertyName("SettingsGetInterval")]
    public int SettingsGetInterval { get; set; }
    [JsonPropertyName("SettingsSyncInterval")]
    public int SettingsSyncInterval { get; set; }
    [JsonPropertyName("SyncClientDataInterval")]
    public int SyncClientDataInterval { get; set; }
}
