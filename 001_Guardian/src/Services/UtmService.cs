/*
 * Forwards requests for the firewall subscription and dashboard to the server client. The static
 * import of Utm brings its nested types into scope here.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Tools;
using static Guardian.Clients.GuardianServerService.Models.Utm.Utm;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class UtmService : IUtmService
{
    private readonly IServerServiceClient _client;

    public UtmService(IServerServiceClient client)
    {
        _client = client;
    }
    
    public Task<UtmSubscription> GetSubscriptionAsync(CancellationToken cancellationToken)
    {
        return _client.GetFirewallSubscriptionAsync(cancellationToken);
    }

    /// <summary>
    /// The dashboard result is nullable while the subscription is not. Both methods require a token
    /// and have no default for it.
    /// </summary>
    public Task<UtmResponse?> GetDashboardDataAsync(CancellationToken cancellationToken)
    {
        return _client.GetFirewallDashboardAsync(cancellationToken);
    }
}
