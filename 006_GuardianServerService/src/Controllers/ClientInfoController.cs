using Guardian.Core.Helpers;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Mapping;
using Guardian.Server.Service.Models.TaskManager;
using Microsoft.AspNetCore.Mvc;
using Quartz;

namespace Guardian.Server.Service.Controllers;

/// <summary>One network node for the console's discovery page (admin pipe only): look up, edit, report.</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class ClientInfoController(IClientInfoRepository clients, ServerMappers mappers, ISchedulerFactory schedulers) : ControllerBase
{
    /// <summary>The node with this host name or MAC address; 400 when there is none.</summary>
    [HttpGet]
    public async Task<IActionResult> GetClientInfoByHostOrMac(string hostOrMac)
    {
        string key = hostOrMac?.Trim() ?? "";
        ClientInfo? node = await clients.GetClientInfoByHostName(key, NetworkHelper.FormatMacs([key]));
        return node is null ? BadRequest() : Ok(node);
    }

    /// <summary>Takes the console's edit (trust, reason, suppression, type) onto the stored node.</summary>
    [HttpPost]
    public async Task<IActionResult> UpdateClientInfo([FromBody] ClientInfo edited)
    {
        ClientInfo? stored = edited?.Id is null ? null : await clients.GetClientInfoById(edited.Id);
        if (stored is null) return BadRequest();
        mappers.ClientInfoUpdate.Map(edited, stored);
        await clients.AddorUpdateClientInfo(stored);
        return Ok();
    }

    /// <summary>Sends the device report to the portal now (the client-info task); 400 when that task is not scheduled.</summary>
    [HttpPost]
    public async Task<IActionResult> PostClientInfo()
        => await ConsoleTasks.RunNowAsync(schedulers, TaskEnum.SendClientInfo) ? Ok() : BadRequest();
}
