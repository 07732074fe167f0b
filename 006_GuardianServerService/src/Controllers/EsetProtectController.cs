using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The management agent's install_config.ini for the calling client, for the server address the
/// client reached it at.
/// </summary>
public class EsetProtectController(IEsetProtectProcessor processor) : ClientApiController
{
    [HttpGet]
    public async Task<IActionResult> ConfigFile()
    {
        if (Hostname is not { } host) return BadRequest();
        string serverIp = HttpContext.Connection.LocalIpAddress?.MapToIPv4().ToString() ?? "";
        using HttpResponseMessage answer = await processor.GetConfigFile(serverIp, host);
        if (!answer.IsSuccessStatusCode || answer.StatusCode == System.Net.HttpStatusCode.NoContent)
        {
            return StatusCode((int)answer.StatusCode);
        }
        return File(await answer.Content.ReadAsByteArrayAsync(), answer.Content.Headers.ContentType?.ToString() ?? "application/octet-stream");
    }
}
