/*
 * License details bound from snake_case JSON keys, with a helper that decides from the expiration
 * state text whether the license still counts as active.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset
{
    public class RMMLicenseDetail
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("expiration_date")]
        public string ExpirationDate { get; set; }

        [JsonPropertyName("expiration_state")]
        public string ExpirationState { get; set; }

        [JsonPropertyName("public_id")]
        public string PublicId { get; set; }

        [JsonPropertyName("seat_id")]
        public string SeatId { get; set; }

        [JsonPropertyName("seat_name")]
        public string SeatName { get; set; }

        public bool HasActiveLicense()
        {
            // Only the exact, case-sensitive strings "ok" and "will-expire" count as active; any
            // other value, including null, returns false.
            return ExpirationState == "ok" || ExpirationState == "will-expire";
        }
    }
}
