/*
 * Declares the System.Text.Json source-generated serializer context for the server client's
 * payloads. The generator emits compile-time metadata for each root type listed below and for the
 * types reachable through their properties. Calls that pass this context can then serialize and
 * deserialize without runtime reflection. A type that is neither listed nor reachable from a
 * listed type has no metadata here, and asking this context for it fails at runtime.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;


// Models
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Clients.GuardianServerService.Models.Logs;
using Guardian.Clients.GuardianServerService.Models.NetworkScan;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Clients.GuardianServerService.Models.Downlaods;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Clients.GuardianServerService.Models.Utm.Utm;

using Guardian.Clients.GuardianServerService.Downloads;
using Guardian.Clients.GuardianServerService.NetworkScan;

using Guardian.Modals.ConnectionTest.ViewModel;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Modals.RangesToScan.Models;

using Guardian.Models.Awareness;
using Guardian.Models.NetworkDiscovery;
using Guardian.Models.News;
using Guardian.Models.Insight;
using Guardian.Models.Settings;
using Guardian.Models.Updates;


namespace Guardian.Clients.GuardianServerService
{
    // With case-insensitive matching, a JSON property spelled "hostname" or "HOSTNAME" still fills
    // Hostname when reading. Each collection shape, such as List<GuiDetection>, is its own root
    // entry apart from its element type, so it must be listed to be read directly. int is listed
    // so that a bare numeric response body can be read through the same context.
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    // ===== Gui =====
    [JsonSerializable(typeof(GuiSnapshot))]
    [JsonSerializable(typeof(List<GuiDetection>))]
    [JsonSerializable(typeof(List<GuiAcknowledgement>))]
    [JsonSerializable(typeof(List<GuiComputer>))]
    [JsonSerializable(typeof(GuiComputerFacts))]
    [JsonSerializable(typeof(GuiRmmDiagnostics))]
    [JsonSerializable(typeof(GuiSnapshotEvent))]

    // ===== Downloads =====
    [JsonSerializable(typeof(DownloadResponse))]
    [JsonSerializable(typeof(DownloadStateResponse))]
    [JsonSerializable(typeof(DownloadReportsResponse))]

    // ===== Dashboard =====
    [JsonSerializable(typeof(HeaderData))]
    [JsonSerializable(typeof(List<ServerDetails>))]
    [JsonSerializable(typeof(MessageBalloonData))]

    // ===== Email Updates =====
    [JsonSerializable(typeof(EmailUpdatesSettings))]
    [JsonSerializable(typeof(IdentificationSettings))]
    [JsonSerializable(typeof(ValidateEmailResponse))]
    [JsonSerializable(typeof(ValidateCredentialsResponse))]

    // ===== NetworkScan =====
    [JsonSerializable(typeof(NetworkScanStateResponse))]
    [JsonSerializable(typeof(NetworkScanViewModelResponse))]

    // ===== Tasks & Logs =====
    [JsonSerializable(typeof(TasksViewModelResponse))]
    [JsonSerializable(typeof(List<ClientLog>))]
    [JsonSerializable(typeof(List<LogInformation>))]

    // ===== Guardian (backend) =====
    [JsonSerializable(typeof(CredentialOptions))]
    [JsonSerializable(typeof(ToolsNetworkView))]
    [JsonSerializable(typeof(UtmResponse))]

    [JsonSerializable(typeof(ClientInfo))]
    [JsonSerializable(typeof(UpdateEmailView))]
    [JsonSerializable(typeof(TestResult))]
    [JsonSerializable(typeof(List<IpRange>))]
    [JsonSerializable(typeof(List<InsightData>))]
    [JsonSerializable(typeof(List<ThreatDetails>))]
    [JsonSerializable(typeof(List<NewsItem>))]
    [JsonSerializable(typeof(List<AwarenessData>))]
    [JsonSerializable(typeof(int))]
    [JsonSerializable(typeof(ConsoleSettings))]
    internal partial class GuardianJsonContext : JsonSerializerContext
    {
    }
}
