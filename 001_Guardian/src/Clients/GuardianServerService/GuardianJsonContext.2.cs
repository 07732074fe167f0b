/*
 * Declares a compile-time System.Text.Json serializer context that the source generator expands
 * with type metadata for the listed server-response, settings, GUI and view-model types. The
 * generator emits the rest of this partial class: one JsonTypeInfo property per registered root
 * type, plus metadata for the types reachable through their properties. Callers can hand that
 * metadata, or the context itself, to JsonSerializer to read or write these types without runtime
 * reflection. The class has no members of its own and holds no state. Every type it covers is
 * fixed here at build time, so only the attributes decide what the context can handle.
 */
using System.Text.Json.Serialization;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Clients.GuardianServerService.Models.Downlaods;
using Guardian.Models.Awareness;
using Guardian.Clients.GuardianServerService.Downloads;
using Guardian.Clients.GuardianServerService.Models.Utm.Utm;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Models.Settings;
using Guardian.Clients.GuardianServerService.Models.Utm.Utm;
using Guardian.Clients.GuardianServerService.Models.NetworkScan;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Logs;
using Guardian.Clients.GuardianServerService.NetworkScan;
using Guardian.Clients.GuardianServerService.Downloads;
using Guardian.Clients.GuardianServerService.Models.Utm.Utm;
using Guardian.Modals.ConnectionTest.ViewModel;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Models.Insight;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.Downlaods;
using Guardian.Models.Awareness;
using Guardian.Models.News;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Models.Awareness;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Modals.RangesToScan.Models;
using Guardian.Models.News;
using Guardian.Models.News;
using Guardian.Models.Updates;
using Guardian.Models.Insight;
using Guardian.Clients.GuardianServerService.Models.Updates;
using Guardian.Models.NetworkDiscovery;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Guardian.Clients.GuardianServerService
{
    // PropertyNameCaseInsensitive lets a JSON key such as "serverName" or "SERVERNAME" bind to a
    // ServerName property during deserialization. It does not change the casing written on
    // serialization. Each JsonSerializable attribute names a root type the generator builds
    // metadata for. List<T> roots allow a top-level JSON array of that element type, and the
    // element type gets metadata as well. The int root allows a body that is a bare number. A type
    // that is neither listed nor reachable from a listed type has no metadata here, so serializing
    // it through this context fails at run time rather than at build. Because the class is
    // internal, only this assembly can use the context.
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Gui.GuiSnapshot))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Clients.GuardianServerService.Models.Gui.GuiDetection>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Clients.GuardianServerService.Models.Gui.GuiAcknowledgement>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Clients.GuardianServerService.Models.Gui.GuiComputer>))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Gui.GuiComputerFacts))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Gui.GuiRmmDiagnostics))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Gui.GuiSnapshotEvent))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Downloads.DownloadResponse))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Downloads.DownloadStateResponse))]
    [JsonSerializable(typeof(DownloadReportsResponse))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Dashboard.HeaderData))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Clients.GuardianServerService.Models.Dashboard.ServerDetails>))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Dashboard.MessageBalloonData))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.EmailUpdates.EmailUpdatesSettings))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.EmailUpdates.IdentificationSettings))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.EmailUpdates.ValidateEmailResponse))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.EmailUpdates.ValidateCredentialsResponse))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.NetworkScan.NetworkScanStateResponse))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.NetworkScan.NetworkScanViewModelResponse))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Tasks.TasksViewModelResponse))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Clients.GuardianServerService.Models.Logs.ClientLog>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Clients.GuardianServerService.Models.Logs.LogInformation>))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Tools.CredentialOptions))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Tools.ToolsNetworkView))]
    [JsonSerializable(typeof(Guardian.Clients.GuardianServerService.Models.Utm.Utm.UtmResponse))]
    [JsonSerializable(typeof(ClientInfo))]
    [JsonSerializable(typeof(UpdateEmailView))]
    [JsonSerializable(typeof(Guardian.Modals.ConnectionTest.ViewModel.TestResult))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Modals.RangesToScan.Models.IpRange>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Models.Insight.InsightData>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Modals.InsightThreats.Model.ThreatDetails>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Models.News.NewsItem>))]
    [JsonSerializable(typeof(System.Collections.Generic.List<Guardian.Models.Awareness.AwarenessData>))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(Guardian.Models.Settings.ConsoleSettings))]
    internal partial class GuardianJsonContext : JsonSerializerContext
    {
    }
}
