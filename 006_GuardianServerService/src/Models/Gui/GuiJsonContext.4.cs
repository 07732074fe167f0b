using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Guardian.Server.Service.Models.Gui
{
    /// <summary>
    /// Source-generated
    /// <see cref="System.Text.Json.Serialization.JsonSerializerContext"/> for
    /// the GUI payload types. Compiled at build time so it can serialise
    /// without startup reflection. Properties are camelCased.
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
