/*
 * Thin pass-through from the tools screens to the server client for ping, traceroute, service
 * version, portal sign-in, RMM diagnostics and client info. There is no exception handling, so
 * failures reach the caller.
 */
using System.Net;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Clients.GuardianServerService.Models.Tools;
using Guardian.Modals.ConnectionTest.ViewModel;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class ToolsService : IToolsService
{
    private readonly IServerServiceClient _client;

    public ToolsService(IServerServiceClient client)
    {
        _client = client;
    }
    
    /// <summary>
    /// Ping and traceroute take no cancellation token, unlike the other calls in this class.
    /// </summary>
    public Task<TestResult> GetPingTestResult(string host)
    {
        return _client.PingAsync(host);
    }
    
    /// <summary>
    /// Timeout, buffer size, ttl and the fragment flag go to TraceRouteHopAsync unchanged.
    /// </summary>
    public Task<TestResult> GetTracertResult(string host, int timeout, int bufferSize, int ttl, bool fragment)
    {
        return _client.TraceRouteHopAsync(host, timeout, bufferSize, ttl, fragment);
    }

    public Task<string> GetServiceVersionAsync(CancellationToken cancellationToken = default)
    {
       return _client.GetServiceVersionAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the raw HTTP status code instead of a Boolean, leaving the caller to decide what
    /// counts as signed in.
    /// </summary>
    public Task<HttpStatusCode> CheckPortalSignInAsync(CancellationToken cancellationToken = default)
    {
        return _client.CheckPortalSignInAsync(cancellationToken);
    }
    
    public Task<GuiRmmDiagnostics?> GetRmmDiagnosticsAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetRmmDiagnosticsAsync(cancellationToken);
    }

    /// <summary>
    /// List entries may be null, as the element type allows.
    /// </summary>
    public Task<List<ToolsClientInfo?>> GetClientInfosAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetClientInfosAsync(cancellationToken);
    }
}
