using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Quartz;
using ClientType = Guardian.EfCore.Models.ClientInfo.Type;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// Network discovery for the console (admin pipe only): the nodes found, the scan task's state,
/// the ranges the scan covers (the clients' networks, and the custom ones kept as CustomRange rows).
/// </summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class NetworkScanController(IClientInfoRepository clients, INetworkScanProcessor scans, ISchedulerFactory schedulers) : ControllerBase
{
    public sealed class IpRange
    {
        public string? IpAddress { get; set; }
    }

    [HttpGet]
    public async Task<object> GetNetworkScanView()
    {
        var (started, finished, next, running) = await ConsoleTasks.StateAsync(schedulers, scans.GetTaskInformation());
        return new
        {
            NetworkScanStarted = started,
            NetworkScanFinished = running ? null : finished,
            NextTimeNetworkScan = next,
            NetworkScanClients = (await clients.GetClientInfosExcludingType(ClientType.CustomRange)).OrderBy(c => c.Hostname).ToList(),
        };
    }

    [HttpGet]
    public async Task<object> GetNetworkScanState()
    {
        var (_, _, _, running) = await ConsoleTasks.StateAsync(schedulers, scans.GetTaskInformation());
        return new { NetworkScanStarted = running };
    }

    /// <summary>Starts the network scan task now; 409 when it is not scheduled.</summary>
    [HttpPost]
    public async Task<IActionResult> PostNetworkScan()
        => await ConsoleTasks.RunNowAsync(schedulers, TaskEnum.NetworkScan) ? Ok() : Conflict();

    /// <summary>The ranges the scan finds by itself: the /24 networks of the computers running the Guardian client.</summary>
    [HttpGet]
    public async Task<List<IpRange>> GetFoundedRanges()
        => (await scans.GetFoundRanges()).Order().Select(range => new IpRange { IpAddress = range }).ToList();

    [HttpGet]
    public async Task<List<IpRange>> GetCustomRanges()
        => (await clients.GetClientInfosByType(ClientType.CustomRange)).Select(c => new IpRange { IpAddress = c.Ip }).ToList();

    /// <summary>Replaces the custom ranges with the list sent.</summary>
    [HttpPost]
    public async Task<IActionResult> PostAddCustomRanges([FromBody] List<IpRange> ranges)
    {
        foreach (ClientInfo old in await clients.GetClientInfosByType(ClientType.CustomRange))
        {
            await clients.RemoveClient(old);
        }
        foreach (string range in ranges.Select(r => r.IpAddress?.Trim()).Where(r => !string.IsNullOrEmpty(r)).Distinct()!)
        {
            await clients.AddorUpdateClientInfo(new ClientInfo { Ip = range, Type = ClientType.CustomRange, MacAddresses = [] });
        }
        return Ok();
    }
}
