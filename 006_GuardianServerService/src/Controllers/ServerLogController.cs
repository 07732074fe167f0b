using Guardian.Server.Service.Ingest;
using Microsoft.AspNetCore.Mvc;
using EsetClient = Guardian.EfCore.Models.Eset.Client;

namespace Guardian.Server.Service.Controllers;

/// <summary>The endpoint product's logs a client sends, queued for the server log store.</summary>
public class ServerLogController(LogIngestQueue queue) : ClientApiController
{
    [HttpPost]
    public async Task<IActionResult> Ingest()
    {
        if (Hostname is not { } host) return BadRequest();
        if (!TryRead(await ReadBodyAsync(), out EsetClient logs) || logs is null) return BadRequest();
        if (!queue.TryEnqueue(logs, host, RemoteIp))
        {
            Response.Headers.RetryAfter = "30";
            return StatusCode(StatusCodes.Status503ServiceUnavailable);
        }
        return Accepted();
    }
}
