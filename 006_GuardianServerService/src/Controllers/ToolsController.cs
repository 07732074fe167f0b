using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Models.Tools;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The console's tools (admin pipe only): ping and one traceroute hop from this server, and the
/// portal's two PDF reports passed through.
/// </summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class ToolsController(IGaldaTroApiClient portal) : ControllerBase
{
    public const string SecurityReportRoute = "/reports/security";
    public const string RiskAssessmentRoute = "/reports/risk-assessment";

    [HttpGet]
    public Task<PingTest> PingTest(string host) => SendAsync(host, 4000, 32, new PingOptions());

    /// <summary>One hop: an echo with the given time to live; the hop that answers is in IpAddress.</summary>
    [HttpGet]
    public Task<PingTest> TraceRouteTest(string host, int timeout, int buffersize, int ttl, bool fragment)
        => SendAsync(host, timeout, buffersize, new PingOptions(ttl, dontFragment: !fragment));

    [HttpGet]
    public Task<IActionResult> DownloadSecurityReport() => ReportAsync(SecurityReportRoute);

    [HttpGet]
    public Task<IActionResult> DownloadRiskAssessment() => ReportAsync(RiskAssessmentRoute);

    private static async Task<PingTest> SendAsync(string host, int timeout, int bufferSize, PingOptions options)
    {
        using Ping ping = new();
        try
        {
            PingReply reply = await ping.SendPingAsync(host, timeout, new byte[Math.Clamp(bufferSize, 0, 65500)], options);
            return new PingTest
            {
                IpAddress = reply.Address?.ToString(),
                Status = reply.Status,
                AdditionalInfo = reply.Status is IPStatus.Success or IPStatus.TtlExpired ? reply.RoundtripTime + " ms" : null,
            };
        }
        catch (Exception ex) when (ex is PingException or ArgumentException)
        {
            return new PingTest { Status = IPStatus.Unknown, AdditionalInfo = ex.InnerException?.Message ?? ex.Message };
        }
    }

    /// <summary>The portal's PDF (200), its "still making it" (202), or its refusal with a message.</summary>
    private async Task<IActionResult> ReportAsync(string route)
    {
        using HttpResponseMessage? response = await portal.GetAsync(route, useBaseUrl: true);
        if (response is null)
            return StatusCode(StatusCodes.Status502BadGateway, new { result = false, message = "The portal did not answer" });
        if (response.StatusCode == HttpStatusCode.OK)
            return File(await response.Content.ReadAsByteArrayAsync(), "application/pdf");
        if (response.StatusCode == HttpStatusCode.Accepted)
            return StatusCode(StatusCodes.Status202Accepted);
        return StatusCode((int)response.StatusCode, new { result = false, message = $"The portal answered {(int)response.StatusCode} {response.ReasonPhrase}" });
    }
}
