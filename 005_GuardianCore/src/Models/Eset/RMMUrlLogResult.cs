/*
 * Wrapper that binds the JSON "urllog" object to an RMMUrlLogDetail.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset
{
    public class RMMUrlLogResult
    {
        [JsonPropertyName("urllog")]
        public RMMUrlLogDetail Urllog { get; set; }
    }
}
