using System.Text.Json.Serialization;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Core.Models.Api;

/// <summary>
/// A package as the PM server hands it to a client: the stored package with its step lists. The
/// names match the server's snake_case fields without regard to case.
/// </summary>
public class PackageServerDetails
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Package_Type { get; set; }
    [JsonPropertyName("active")]
    public bool IsActive { get; set; }
    public Details Details { get; set; } = new();
    public List<ArchiveContent> Archive_Contents { get; set; } = new();
    public List<Command>? Install_Steps { get; set; }
    public List<Command>? Update_Steps { get; set; }
    public List<Command>? Remove_Steps { get; set; }
    public Clients Clients { get; set; } = new();

    /// <summary>
    /// Set by the client from the server it fetched the package from: the download address of a
    /// package file, with {0} for the file name.
    /// </summary>
    [JsonIgnore]
    public string ServerRootDownloadUrl { get; set; } = "";
}
