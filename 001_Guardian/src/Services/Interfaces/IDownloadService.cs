/*
 * The first four calls share their signatures with the server client's update calls. The two
 * report calls return the raw HttpResponseMessage and take no token, so callers read the status
 * and body themselves.
 */
using Guardian.Clients.GuardianServerService.Downloads;
using Guardian.Models.Updates;
using System.Net.Http;

namespace Guardian.Services.Interfaces
{
    public interface IDownloadService
    {
        Task<DownloadResponse> GetUpdateViewAsync(CancellationToken cancellationToken = default);

        Task<DownloadStateResponse> GetDownloadStateAsync(CancellationToken cancellationToken = default);

        Task<UpdateEmailView> GetEmailUpdateViewAsync(CancellationToken cancellationToken = default);

        Task<bool> StartUpdateAsync(bool allowOver20Mb, CancellationToken cancellationToken = default);

        Task<HttpResponseMessage> GetSecurityReport();

        Task<HttpResponseMessage> GetRiskAssessment();
    }
}
