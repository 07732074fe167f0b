using Guardian.Server.Service.Models.Gui;
using System.Text.Json.Serialization;

namespace Guardian.Server.Service.Models.Gui
{
    [JsonSourceGenerationOptions(
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
    [JsonSerializable(typeof(GuiSnapshot))]
    [JsonSerializable(typeof(List<GuiDetection>))]
    [JsonSerializable(typeof(List<GuiAcknowledgement>))]
    [JsonSerializable(typeof(List<GuiComputer>))]
    [JsonSerializable(typeof(GuiRmmDiagnostics))]
    [JsonSerializable(typeof(GuiComputerFacts))]
    public partial class GuiJsonContext : JsonSerializerContext { }
}
