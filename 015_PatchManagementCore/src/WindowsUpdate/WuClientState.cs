using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// What the client keeps between two inventories: the server's last collect instructions, its site,
/// the legacy phase and the pending-reboot clocks. The inventory collector updates the clocks; the
/// caller saves the state after each collect.
/// </summary>
public sealed class WuClientState
{
    /// <summary>The server's last answer; it names what the next inventory collects.</summary>
    [JsonPropertyName("collect")] public WuLanInventoryResponse? Collect { get; set; }
    [JsonPropertyName("server_site_ref")] public string? ServerSiteRef { get; set; }
    [JsonPropertyName("phase")] public string? Phase { get; set; }
    [JsonPropertyName("phase_entered_at")] public DateTimeOffset? PhaseEnteredAt { get; set; }
    /// <summary>The first time each restart source was seen, by source key.</summary>
    [JsonPropertyName("pending_first_seen")] public Dictionary<string, DateTimeOffset>? PendingFirstSeen { get; set; }
    [JsonPropertyName("pending_reboot_since")] public DateTimeOffset? PendingRebootSince { get; set; }
    [JsonPropertyName("pending_reboot_boot_id")] public int? PendingRebootBootId { get; set; }
    [JsonPropertyName("pending_reboot_last_boot")] public DateTimeOffset? PendingRebootLastBoot { get; set; }
}
