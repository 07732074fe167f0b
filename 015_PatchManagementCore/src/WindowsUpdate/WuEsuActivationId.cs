using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>An ESU activation id (a GUID in "D" form) and the ESU year (1 to 9) it licenses.</summary>
public sealed class WuEsuActivationId
{
    [JsonPropertyName("year")] public int Year { get; set; }
    [JsonPropertyName("id")] public string Id { get; set; } = string.Empty;
}
