/*
 * Declares every call the GUI makes to Guardian Server: seven generic HTTP helpers that take a
 * method, a uri and, for some, a body, and typed operations for each area such as awareness,
 * insight, firewall, GUI snapshot and events, computers, network scan, news, tasks, tools, ranges
 * and updates. Many per-area service interfaces declare typed methods with the same names and
 * return types as these, and most of those take the same parameters. Every typed operation takes
 * an optional cancellation token, while none of the generic helpers does. Snapshot reads take an
 * ETag and return a new one alongside the data.
 */
using Guardian.Clients.GuardianServerService.Downloads;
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
using Guardian.Models.NetworkDiscovery;
using Guardian.Models.News;
using Guardian.Models.Updates;
using Guardian.Modals.ConnectionTest.ViewModel;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Modals.RangesToScan.Models;
using System.Net;
using System.Net.Http;

namespace Guardian.Clients.GuardianServerService
{
    /// <summary>
    /// The only contract the GUI knows for talking to Guardian Server.
    /// </summary>
    public interface IServerServiceClient
    {
        Task<List<AwarenessData>> GetAwarenessDataAsync(bool refresh, CancellationToken cancellationToken = default);

        Task SyncAwarenessExamsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// This overload sends a body of type C, and the next one sends none; both give back the
        /// reply as a T, not the raw response.
        /// </summary>
        Task<T> RequestContent<T, C>(HttpMethod method, string uri, C content) where T : class where C : class, new();

        Task<T> RequestContent<T>(HttpMethod method, string uri) where T : class;

        /// <summary>
        /// The Request and Get overloads without a type argument on the reply return the raw
        /// HttpResponseMessage, so the caller checks the status and reads the body itself.
        /// </summary>
        Task<HttpResponseMessage> Request<T>(HttpMethod method, string uri, T content) where T : class, new();

        Task<HttpResponseMessage> Request(HttpMethod method, string uri);

        Task<HttpResponseMessage> Get(string uri);

        Task<HttpResponseMessage> GetLongRunning(string uri);

        Task<T> Get<T>(string uri) where T : class, new();

        Task<List<InsightData>> GetInsightLogsAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Threats are looked up by an integer client id, unlike the string computer ids of the
        /// computer calls.
        /// </summary>
        Task<List<ThreatDetails>> GetInsightThreatsAsync(int clientId, CancellationToken cancellationToken = default);

        Task<UtmSubscription> GetFirewallSubscriptionAsync(CancellationToken cancellationToken = default);

        Task<UtmResponse> GetFirewallDashboardAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// The caller keeps the returned ETag and passes it on the next call, so the implementation
        /// can compare it with its own.
        /// </summary>
        Task<(GuiSnapshot Snapshot, string ETag)> GetSnapshotAsync(string etag, CancellationToken cancellationToken = default);

        /// <summary>
        /// connectionChanged defaults to null, so a caller that does not track the connection
        /// passes nothing; the token is how a caller stops reading the stream.
        /// </summary>
        IAsyncEnumerable<string> EventsStreamAsync(System.Action<bool> connectionChanged = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// With no arguments this asks for the last 30 days, every kind (GuiDetectionKind.All,
        /// "all") and a limit of 200; kind takes one of the GuiDetectionKind strings.
        /// </summary>
        Task<List<GuiDetection>> GetDetectionsAsync(int days = 30, string kind = GuiDetectionKind.All, int limit = 200, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same 30-day default window as GetDetectionsAsync.
        /// </summary>
        Task<List<GuiAcknowledgement>> GetAcknowledgementsAsync(int days = 30, CancellationToken cancellationToken = default);

        Task<List<GuiComputer>> GetComputersAsync(CancellationToken cancellationToken = default);

        Task<GuiComputerFacts> GetComputerFactsAsync(string computerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// action takes one of the GuiComputerAction strings: update, scan or collect-logs.
        /// </summary>
        Task<GuiActionResult> PostComputerActionAsync(string computerId, string action, CancellationToken cancellationToken = default);

        Task<GuiRmmDiagnostics> GetRmmDiagnosticsAsync(CancellationToken cancellationToken = default);

        Task<NetworkScanViewModelResponse> GetNetworkScanViewAsync(CancellationToken cancellationToken = default);

        Task<NetworkScanStateResponse> GetNetworkScanStateAsync(CancellationToken cancellationToken = default);

        Task StartNetworkScanAsync(CancellationToken cancellationToken = default);

        Task<ClientInfo> GetNetworkDeviceAsync(string hostOrMac, CancellationToken cancellationToken = default);

        Task UpdateNetworkDeviceAsync(ClientInfo device, CancellationToken cancellationToken = default);

        Task<bool> SendDeviceReportAsync(CancellationToken cancellationToken = default);

        Task<List<NewsItem>> GetNewsAsync(bool sync, CancellationToken cancellationToken = default);

        Task MarkNewsReadAsync(CancellationToken cancellationToken = default);

        Task<int> GetUnreadNewsCountAsync(CancellationToken cancellationToken = default);

        Task<List<TaskInformation>> GetTasksAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// task is one of the TaskEnum members, numbered 1 to 12.
        /// </summary>
        Task<bool> StartTaskAsync(TaskEnum task, CancellationToken cancellationToken = default);

        Task<string> GetServiceVersionAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns the HTTP status code itself, not a bool, so callers can tell kinds of failure
        /// apart.
        /// </summary>
        Task<HttpStatusCode> CheckPortalSignInAsync(CancellationToken cancellationToken = default);

        Task<List<ToolsClientInfo>> GetClientInfosAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Log collection keyed by host name, beside the collect-logs action of
        /// PostComputerActionAsync, which is keyed by computer id.
        /// </summary>
        Task<bool> TriggerLogCollectionAsync(string hostName, CancellationToken cancellationToken = default);

        Task<List<IpRange>> GetFoundRangesAsync(CancellationToken cancellationToken = default);

        Task<List<IpRange>> GetCustomRangesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// GetCustomRangesAsync is the read side of this; found ranges have no save call.
        /// </summary>
        Task SaveCustomRangesAsync(IReadOnlyList<IpRange> ranges, CancellationToken cancellationToken = default);

        /// <summary>
        /// The ping test
        /// </summary>
        Task<TestResult> PingAsync(string host, CancellationToken cancellationToken = default);

        /// <summary>
        /// One hop of a traceroute
        /// </summary>
        Task<TestResult> TraceRouteHopAsync(string host, int timeout, int bufferSize, int ttl, bool fragment, CancellationToken cancellationToken = default);

        Task<DownloadResponse> GetUpdateViewAsync(CancellationToken cancellationToken = default);

        Task<DownloadStateResponse> GetDownloadStateAsync(CancellationToken cancellationToken = default);

        Task<UpdateEmailView> GetEmailUpdateViewAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Same signature as IDownloadService.StartUpdateAsync.
        /// </summary>
        Task<bool> StartUpdateAsync(bool allowOver20Mb, CancellationToken cancellationToken = default);
    }
}
