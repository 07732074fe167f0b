using Guardian.Server.Service.Models.Insight;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface IInsightProcessor
{
    Task<List<InsightInformation>> GetInsightInformation();
    Task<List<ThreatDetails>> GetCurrentVirusLogsByClientId(int clientId);
}
