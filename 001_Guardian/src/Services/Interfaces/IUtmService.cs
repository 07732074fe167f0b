/*
 * Firewall subscription and dashboard data, in the same types the server client's firewall calls
 * return; here the cancellation token has no default.
 */
using Guardian.Clients.GuardianServerService.Models.Tools;
using static Guardian.Clients.GuardianServerService.Models.Utm.Utm;
using System.Net.Http;

namespace Guardian.Services.Interfaces
{
    public interface IUtmService
    {
        Task<UtmSubscription> GetSubscriptionAsync(CancellationToken cancellationToken);

        Task<UtmResponse> GetDashboardDataAsync(CancellationToken cancellationToken);
    }
}
