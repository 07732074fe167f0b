/*
 * Update status from snake_case JSON: last attempt time, its result, and last successful time, all
 * kept as unparsed strings.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset
{
    public class RMMUpdateStatusDetail
    {
        [JsonPropertyName("last_update_time")]
        public string LastUpdateTime { get; set; }

        [JsonPropertyName("last_update_result")]
        public string LastUpdateResult { get; set; }

        [JsonPropertyName("last_successful_update_time")]
        public string LastSuccessfulUpdateTime { get; set; }
    }
}
