/*
 * Diagnostic calls: a ping, one traceroute hop, the service version, the portal sign-in status,
 * RMM diagnostics and the client list. The ping and traceroute calls take no token, although the
 * server client's PingAsync and TraceRouteHopAsync do.
 */
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Modals.ConnectionTest.ViewModel;
using System.Net;
using System.Net.NetworkInformation;

namespace Guardian.Services.Interfaces
{
    public interface IToolsService
    {
        Task<TestResult> GetPingTestResult(string host);

        Task<TestResult> GetTracertResult(string host, int timeout, int bufferSize, int ttl, bool fragment);

        Task<string> GetServiceVersionAsync(CancellationToken cancellationToken = default);

        Task<HttpStatusCode> CheckPortalSignInAsync(CancellationToken cancellationToken = default);

        Task<GuiRmmDiagnostics> GetRmmDiagnosticsAsync(CancellationToken cancellationToken = default);

        Task<List<ToolsClientInfo>> GetClientInfosAsync(CancellationToken cancellationToken = default);
    }
}
