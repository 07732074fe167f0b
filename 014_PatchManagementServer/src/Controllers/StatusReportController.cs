using Microsoft.AspNetCore.Mvc;
using Patch.Management.Core.Models.Api;
using Patch.Management.EFCore.Services.Interface;

namespace Patch.Management.Server.Controllers;

/// <summary>
/// <c>POST /StatusReport/Send</c>: the clients' package results, stored as client history (a resent
/// result is dropped by the table's unique index over host, package and time). A result without a
/// host or package is refused (400) and nothing of the report is stored; a result that could not be
/// stored fails the report, so the client keeps it queued.
/// </summary>
[ApiController]
[Route("StatusReport")]
public sealed class StatusReportController(IClientHistoryService history) : ControllerBase
{
    [HttpPost("Send")]
    public async Task<IActionResult> Send(StatusRequest request)
    {
        if ((request.ClientResults ?? []).Any(r => string.IsNullOrWhiteSpace(r.Hostname) || string.IsNullOrWhiteSpace(r.Id)))
            return BadRequest(false);
        var failed = 0;
        foreach (var result in request.ClientResults ?? [])
        {
            if (!await history.Save(result)) failed++;
        }
        return failed == 0 ? Ok(true) : StatusCode(StatusCodes.Status500InternalServerError, false);
    }
}
