/*
 * Wrapper that binds the JSON "scanlog" object to an RMMScanLogDetail.
 */
using System.Text.Json.Serialization;

namespace Guardian.Core.Models.Eset
{
    public class RMMScanLogResult
    {
        [JsonPropertyName("scanlog")]
        public RMMScanLogDetail Scanlog { get; set; }
    }
}
