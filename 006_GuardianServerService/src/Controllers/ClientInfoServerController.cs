using Guardian.Core.Helpers;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Mapping;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>A client's own record (with its devices and computer facts) and its shutdown.</summary>
public class ClientInfoServerController(IClientInfoRepository clients, ServerMappers mappers) : ClientApiController
{
    [HttpPost]
    public Task<IActionResult> Sync([FromBody] ClientDataPayload payload) => Store(payload, shutdown: false);

    [HttpPost]
    public Task<IActionResult> Shutdown([FromBody] ClientDataPayload payload) => Store(payload, shutdown: true);

    private async Task<IActionResult> Store(ClientDataPayload payload, bool shutdown)
    {
        if (Hostname is not { } host || payload?.ClientInfo is not { } incoming) return BadRequest();

        incoming.Hostname = host;
        // The record of a client that runs the client service.
        incoming.Type = EfCore.Models.ClientInfo.Type.Installed;
        incoming.Ip ??= RemoteIp;
        incoming.MacAddresses = NetworkHelper.FormatMacs(incoming.MacAddresses);
        incoming.Shutdown = shutdown;
        incoming.LastSeenDate = DateTime.UtcNow;

        ClientInfo stored = await clients.GetClientInfoByHostName(host, incoming.MacAddresses, incoming.Ip);
        if (stored is null)
        {
            incoming.Id = null;
            incoming.FirstSeenDate = incoming.LastSeenDate;
            stored = incoming;
        }
        else
        {
            // A client reports its own state; what the console set on the record stays.
            mappers.ClientInfoSave.Map(incoming, stored);
            stored.MacAddresses = incoming.MacAddresses;
        }
        await clients.AddorUpdateClientInfo(stored);

        if (payload.DeviceInfos is { Count: > 0 } devices)
        {
            devices.ForEach(device => device.Hostname = host);
            await clients.AddOrUpdateDeviceInfoBatch(devices);
        }
        if (payload.Facts is not null)
        {
            await clients.SaveFacts(stored.Id, payload.Facts);
        }
        return Ok();
    }
}
