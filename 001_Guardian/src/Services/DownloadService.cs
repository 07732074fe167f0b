/*
 * Passes each request straight to the server client with no caching or checks. This covers the
 * update views, the download state, starting an update, and two report downloads.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Downloads;
using Guardian.Models.Updates;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

/// <summary>
/// Antivirus update via the server.
/// </summary>
public class DownloadService : IDownloadService
{
    private readonly IServerServiceClient _client;

    public DownloadService(IServerServiceClient client)
    {
        _client = client;
    }

    public Task<DownloadResponse?> GetUpdateViewAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetUpdateViewAsync(cancellationToken);
    }

    public Task<DownloadStateResponse?> GetDownloadStateAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetDownloadStateAsync(cancellationToken);
    }

    public Task<UpdateEmailView?> GetEmailUpdateViewAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetEmailUpdateViewAsync(cancellationToken);
    }

    /// <summary>
    /// The flag is forwarded unchanged, and the client's boolean answer is returned as is.
    /// </summary>
    public Task<bool> StartUpdateAsync(bool allowOver20Mb, CancellationToken cancellationToken = default)
    {
        return _client.StartUpdateAsync(allowOver20Mb, cancellationToken);
    }

    /// <summary>
    /// Returns the raw response from the long-running GET without checking its status. The caller
    /// is left to check, read and dispose it.
    /// </summary>
    public Task<HttpResponseMessage> GetSecurityReport()
    {
        return _client.GetLongRunning("Tools/DownloadSecurityReport");
    }

    /// <summary>
    /// Uses the same long-running path and raw-response handling as the security report.
    /// </summary>
    public Task<HttpResponseMessage> GetRiskAssessment()
    {
        return _client.GetLongRunning("Tools/DownloadRiskAssessment");
    }
}
