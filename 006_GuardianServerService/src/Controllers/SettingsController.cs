using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// A client's settings and the actions queued for it; a client asking for the first time is
/// registered with the server's defaults. Handed-out actions count as triggered.
/// </summary>
public class SettingsController(IServerSettingsRepository settings) : ClientApiController
{
    [HttpGet]
    public async Task<IActionResult> ForClient()
    {
        if (Hostname is not { } host) return BadRequest();

        SettingsClient? client = await settings.GetSettingsClientByHostname(host);
        if (client is null)
        {
            await settings.CreateNewClient(host);
            client = await settings.GetSettingsClientByHostname(host);
        }

        await settings.BumpLastSyncDate(client.Id!.Value);
        List<ClientActions> pending = client.ClientActions?.Where(a => !a.Triggered).ToList() ?? [];
        await settings.MarkClientActionsTriggered(pending.Select(a => a.Id!.Value).ToList());
        client.ClientActions = pending;
        return Ok(client);
    }
}
