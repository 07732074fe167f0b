using Guardian.Server.Service.Models.Insight;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>Per-client log counts and one client's threat list (admin pipe only).</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class InsightController(IInsightProcessor insight) : ControllerBase
{
    [HttpGet]
    public Task<List<InsightInformation>> GetInsightLogs() => insight.GetInsightInformation();

    [HttpGet]
    public Task<List<ThreatDetails>> GetInsightThreatDetails(int clientId) => insight.GetCurrentVirusLogsByClientId(clientId);
}
