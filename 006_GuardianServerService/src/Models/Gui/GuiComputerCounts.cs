/*
 * Holds a pair of computer counts and a System.Text.Json source-generated context that serializes
 * the GUI snapshot, diagnostics, facts and lists of detections, acknowledgements and computers
 * with camelCase names, never omitting a property.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Guardian.Server.Service.Models.Gui
{
    public sealed class GuiComputerCounts
    {
        /// <summary>
        /// Under that context's camelCase policy these properties would be written as "total" and
        /// "protected".
        /// </summary>
        public int Total { get; set; }
        public int Protected { get; set; }
    }

    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(GuiSnapshot))]
    [JsonSerializable(typeof(List<GuiDetection>))]
    [JsonSerializable(typeof(List<GuiAcknowledgement>))]
    [JsonSerializable(typeof(List<GuiComputer>))]
    [JsonSerializable(typeof(GuiRmmDiagnostics))]
    [JsonSerializable(typeof(GuiComputerFacts))]
    public partial class GuiJsonContext : JsonSerializerContext;
}
