/*
 * News entry bound from snake_case JSON. Because date is a DateTime, the payload's date must be in
 * a format System.Text.Json parses, such as ISO 8601; url may be null.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.NewsItem
{
    public class NewsItem
    {
        [JsonPropertyName("id")]
        public int id { get; set; }

        [JsonPropertyName("vessel_id")]
        public string vessel_id { get; set; }

        [JsonPropertyName("subject")]
        public string subject { get; set; }

        [JsonPropertyName("message")]
        public string message { get; set; }

        [JsonPropertyName("url")]
        public string? url { get; set; }

        [JsonPropertyName("date")]
        public DateTime date { get; set; }
    }
}
