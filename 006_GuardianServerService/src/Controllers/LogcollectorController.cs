using Guardian.EfCore.Models.ClientInfo;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Core.Resources;
using Guardian.Server.Service.Models.Logcollector;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The log collection the console asked of a client (days, flags, trigger on its record), and
/// the collected file the client sends back, which clears the trigger.
/// </summary>
public class LogcollectorController(IClientInfoRepository clients) : ClientApiController
{
    [HttpGet]
    public async Task<IActionResult> Trigger()
    {
        if (Hostname is not { } host) return BadRequest();
        ClientInfo client = await clients.GetClientInfoByHostName(host, null);
        if (client is null) return NoContent();
        return Ok(new LogcollectorMessage { Days = client.LogcollectorDays, Flags = client.LogcollectorFlags, Trigger = client.LogcollectorTrigger });
    }

    /// <summary>The console asks a client to collect its logs (admin pipe only); 404 for an unknown host.</summary>
    [HttpPost]
    [AdminPipeOnly]
    public async Task<IActionResult> TriggerClient(string hostName)
    {
        ClientInfo client = await clients.GetClientInfoByHostName(hostName, null);
        if (client is null) return NotFound();
        client.LogcollectorTrigger = true;
        await clients.AddorUpdateClientInfo(client);
        return Ok();
    }

    [HttpPost]
    public async Task<IActionResult> Upload()
    {
        string fileName = Path.GetFileName(Request.Headers["X-FileName"].ToString());
        if (Hostname is not { } host || fileName.Length == 0) return BadRequest();

        await SaveUploadAsync(Folder(FolderStructure.LogcollectorJsonFolder), host, fileName);
        ClientInfo client = await clients.GetClientInfoByHostName(host, null);
        if (client is not null)
        {
            client.LogcollectorTrigger = false;
            client.LogcollectorLastGenerated = DateTime.UtcNow;
            await clients.AddorUpdateClientInfo(client);
        }
        return Ok();
    }
}
