/*
 * Fetches insight rows and per-client threat details from the server client. Only the rows are
 * reordered before they are returned.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Models.Insight;
using Guardian.Modals.InsightThreats.Model;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class InsightService : IInsightService
{
    private readonly IServerServiceClient _client;

    public InsightService(IServerServiceClient client)
    {
        _client = client;
    }

    public async Task<List<InsightData>> GetInsightLogsAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _client.GetInsightLogsAsync(cancellationToken);

        // Clients with the most virus logs come first. Ties are broken by the sum of URL, Hips and
        // Epfw log counts, highest first, then by client name. Example: A with 5 and 2, B with 5
        // and 9 puts B first.
        return rows
            .OrderByDescending(r => r.VirusLogsCount)
            .ThenByDescending(r => r.UrlLogsCount + r.HipsLogsCount + r.EpfwLogsCount)
            .ThenBy(r => r.ClientName)
            .ToList();
    }

    public Task<List<ThreatDetails>> GetInsightThreatsAsync(int clientId, CancellationToken cancellationToken = default)
    {
        return _client.GetInsightThreatsAsync(clientId, cancellationToken);
    }
}
