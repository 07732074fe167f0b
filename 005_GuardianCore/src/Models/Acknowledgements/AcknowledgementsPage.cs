/*
 * Holds one deserialized page of acknowledgement items together with its paging cursor and server
 * time.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Acknowledgements;

/// <summary>
/// One page of acknowledgements.
/// </summary>
public class AcknowledgementsPage
{
    /// <summary>
    /// Defaults to an empty list when the JSON omits acks.
    /// </summary>
    [JsonPropertyName("acks")] public List<AcknowledgementItem> Acks { get; set; } = [];
    [JsonPropertyName("nextCursor")] public string? NextCursor { get; set; }
    [JsonPropertyName("serverTime")] public DateTime? ServerTime { get; set; }
}
