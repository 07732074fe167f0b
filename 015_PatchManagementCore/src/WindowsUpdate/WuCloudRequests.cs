using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The PM server's host inventories for the cloud (<c>/wu/inventory</c>).</summary>
public sealed class WuCloudInventoryRequest
{
    /// <summary>"full" for a complete snapshot, otherwise the changed hosts only.</summary>
    [JsonPropertyName("mode")] public string? Mode { get; set; }
}

/// <summary>The PM server's batch of host events for the cloud (<c>/wu/events</c>); the event upload job fills it.</summary>
public sealed class WuEventsRequest
{
}

/// <summary>A lab host's verdict on the signature of one content file (<c>/wu/contents/{id}/signature-result</c>); the lab verifier job fills it.</summary>
public sealed class WuSignatureReport
{
}
