using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Guardian.Server.Service.Models.Gui;

// Source-generated JSON context for GUI DTOs. PropertyNamingPolicy = CamelCase serializes each DTO and every referenced DTO type
// with camel-cased property names; DefaultIgnoreCondition = Never keeps null properties in the output.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
                             DefaultIgnoreCondition = JsonIgnoreCondition.Never)]
[JsonSerializable(typeof(GuiSnapshot))]
[JsonSerializable(typeof(List<GuiDetection>))]
[JsonSerializable(typeof(List<GuiAcknowledgement>))]
[JsonSerializable(typeof(List<GuiComputer>))]
[JsonSerializable(typeof(GuiRmmDiagnostics))]
[JsonSerializable(typeof(GuiComputerFacts))]
public partial class GuiJsonContext : JsonSerializerContext;
