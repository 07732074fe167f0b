/*
 * Entity and JSON model for one scan log row. Each field binds to a JSON key that is written as a
 * display label, often with spaces, such as "Start Time". Every value is kept as text, including
 * counts and times, so callers parse them themselves.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset
{
    public class RMMScanLogRecord
    {
        /// <summary>
        /// Key and Identity make Id the entity key with database-generated values, while JSON
        /// binding still fills it from "id".
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("Targets")]
        public string Targets { get; set; }

        /// <summary>
        /// The counts are string properties, so under default serializer options the incoming JSON
        /// must carry them as strings, not numbers.
        /// </summary>
        [JsonPropertyName("Scanned")]
        public string Scanned { get; set; }

        [JsonPropertyName("Infected")]
        public string Infected { get; set; }

        [JsonPropertyName("Cleaned")]
        public string Cleaned { get; set; }

        [JsonPropertyName("Status")]
        public string Status { get; set; }

        /// <summary>
        /// Keys with spaces need these explicit names, because no naming policy would produce
        /// "Start Time" from StartTime.
        /// </summary>
        [JsonPropertyName("Start Time")]
        public string StartTime { get; set; }

        [JsonPropertyName("End Time")]
        public string EndTime { get; set; }

        [JsonPropertyName("Severity")]
        public string Severity { get; set; }

        [JsonPropertyName("Scanner Sensitivity")]
        public string ScannerSensitivity { get; set; }

        [JsonPropertyName("Scanner ID")]
        public string ScannerID { get; set; }

        [JsonPropertyName("On-demand Scan ID")]
        public string OnDemandScanID { get; set; }

        [JsonPropertyName("User Name")]
        public string UserName { get; set; }

        [JsonPropertyName("User Data")]
        public string UserData { get; set; }

        [JsonPropertyName("Not scanned")]
        public string Notscanned { get; set; }
    }
}
