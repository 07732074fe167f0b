/*
 * Same two calls and signatures as the server client's insight methods: all logs, and threat
 * details for one integer client id.
 */
using Guardian.Models.Insight;
using Guardian.Modals.InsightThreats.Model;

namespace Guardian.Services.Interfaces
{
    public interface IInsightService
    {
        Task<List<InsightData>> GetInsightLogsAsync(CancellationToken cancellationToken = default);

        Task<List<ThreatDetails>> GetInsightThreatsAsync(int clientId, CancellationToken cancellationToken = default);
    }
}
