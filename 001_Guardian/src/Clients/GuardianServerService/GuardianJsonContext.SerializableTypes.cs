/*
 * Declares the source-generated System.Text.Json context used for the server service's JSON
 * payloads. Each JsonSerializable attribute tells the generator to emit serialization metadata for
 * one root type and the types reachable from it. Serialization calls that pass this context, or
 * its typed properties, can then work without reflection-based metadata. The options attribute
 * applies case-insensitive property matching to every listed type.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Guardian.Clients.GuardianServerService.Models.Dashboard;
using Guardian.Clients.GuardianServerService.Models.Downlaods;
using Guardian.Clients.GuardianServerService.Models.EmailUpdates;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Logs;
using Guardian.Clients.GuardianServerService.Models.NetworkScan;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Clients.GuardianServerService.Models.Tools;
using static Guardian.Clients.GuardianServerService.Models.Utm.Utm;
using Guardian.Clients.GuardianServerService.NetworkScan;
using Guardian.Models.Awareness;
using Guardian.Models.Insight;
using Guardian.Models.News;
using Guardian.Models.NetworkDiscovery;
using Guardian.Models.Settings;
using Guardian.Models.Updates;
using Guardian.Modals.ConnectionTest.ViewModel;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Modals.RangesToScan.Models;

namespace Guardian.Clients.GuardianServerService;

// Only listed root types get a typed property on this context. A collection must be listed in its
// exact closed form, such as List<GuiComputer>, even when its element type is reachable elsewhere.
// A type missing here has no generated metadata in this context. Nested types are named through
// their containers, as with Downloads.DownloadResponse, and int is listed so a bare number can be
// read as a top-level value. Case-insensitive matching lets a JSON name like "serverName" bind to
// a property ServerName. The class is partial and its body is empty so the generator can supply
// the rest.
[JsonSerializable(typeof(GuiSnapshot))]
[JsonSerializable(typeof(List<GuiDetection>))]
[JsonSerializable(typeof(List<GuiAcknowledgement>))]
[JsonSerializable(typeof(List<GuiComputer>))]
[JsonSerializable(typeof(GuiComputerFacts))]
[JsonSerializable(typeof(GuiRmmDiagnostics))]
[JsonSerializable(typeof(GuiSnapshotEvent))]
[JsonSerializable(typeof(Downloads.DownloadResponse))]
[JsonSerializable(typeof(Downloads.DownloadStateResponse))]
[JsonSerializable(typeof(DownloadReportsResponse))]
[JsonSerializable(typeof(HeaderData))]
[JsonSerializable(typeof(List<ServerDetails>))]
[JsonSerializable(typeof(MessageBalloonData))]
[JsonSerializable(typeof(EmailUpdatesSettings))]
[JsonSerializable(typeof(IdentificationSettings))]
[JsonSerializable(typeof(ValidateEmailResponse))]
[JsonSerializable(typeof(ValidateCredentialsResponse))]
[JsonSerializable(typeof(NetworkScanStateResponse))]
[JsonSerializable(typeof(NetworkScanViewModelResponse))]
[JsonSerializable(typeof(TasksViewModelResponse))]
[JsonSerializable(typeof(List<ClientLog>))]
[JsonSerializable(typeof(List<LogInformation>))]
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
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
internal partial class GuardianJsonContext : JsonSerializerContext;
