using System.Net.Http;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using static Guardian.Core.Models.Utm.Utm;

namespace Guardian.Server.Service.Controllers;

/// <summary>The firewall (UTM) dashboard of the vessel, from the portal (admin pipe only).</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class UtmController(IGaldaTroApiClient portal) : ControllerBase
{
    public const string DashboardRoute = "/utm/dashboard";

    [HttpGet]
    public async Task<IActionResult> GetDashboardData()
    {
        using HttpResponseMessage? response = await portal.GetAsync(DashboardRoute, useBaseUrl: true);
        if (response is null) return StatusCode(StatusCodes.Status502BadGateway);
        if (!response.IsSuccessStatusCode) return StatusCode((int)response.StatusCode);
        return JsonDefaults.TryDeserialize(await response.Content.ReadAsStringAsync(), out UtmDashboard dashboard, out _)
            ? Ok(dashboard)
            : StatusCode(StatusCodes.Status502BadGateway);
    }
}
