using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Guardian.Server.Service.Models.Gui
{
    /// <summary>
    /// Source-generated JSON serialization context for GUI models.
    /// Enables trim-safe serialization without runtime reflection.
    /// Property names are automatically converted to camelCase.
    /// </summary>
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(GuiSnapshot))]
    [JsonSerializable(typeof(List<GuiDetection>))]
    [JsonSerializable(typeof(List<GuiAcknowledgement>))]
    [JsonSerializable(typeof(List<GuiComputer>))]
    [JsonSerializable(typeof(GuiRmmDiagnostics))]
    [JsonSerializable(typeof(GuiComputerFacts))]
    public partial class GuiJsonContext : JsonSerializerContext
    {
    }
}
