using System.Text.Json;
using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The PM server's host inventories for the cloud (<c>/wu/inventory</c>).</summary>
public sealed class WuCloudInventoryRequest
{
    /// <summary>"full" for a complete snapshot, otherwise the changed hosts only.</summary>
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("hosts")] public List<WuCloudHostInventory> Hosts { get; set; } = [];
}

/// <summary>One host's inventory as the PM server stored it, with the hash the cloud acknowledges it by.</summary>
public sealed class WuCloudHostInventory
{
    [JsonPropertyName("hostname")] public string? Hostname { get; set; }
    [JsonPropertyName("hash")] public string? Hash { get; set; }
    [JsonPropertyName("observed_at")] public DateTimeOffset ObservedAt { get; set; }
    /// <summary>The inventory the host sent (<see cref="WuHostInventory"/>).</summary>
    [JsonPropertyName("inventory")] public JsonElement? Inventory { get; set; }
}

/// <summary>The PM server's batch of host events for the cloud (<c>/wu/events</c>); the event upload job fills it.</summary>
public sealed class WuEventsRequest
{
    /// <summary>The events as the hosts sent them (<see cref="WuHostEvent"/>).</summary>
    [JsonPropertyName("events")] public List<JsonElement> Events { get; set; } = [];
}

/// <summary>The cloud's answer to an events batch: the event uids it took, and those it refused.</summary>
public sealed class WuEventsResponse
{
    [JsonPropertyName("acked")] public List<Guid>? Acked { get; set; }
    [JsonPropertyName("rejected")] public List<WuContentStateRejection>? Rejected { get; set; }
}

/// <summary>A lab host's verdict on the signature of one content file (<c>/wu/contents/{id}/signature-result</c>); the lab verifier job fills it.</summary>
public sealed class WuSignatureReport
{
}
