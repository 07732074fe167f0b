using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace Patch.Management.Server.Controllers;

/// <summary>
/// <c>GET /</c>: the clients' reachability probe. Any answer counts; <c>X-PM-Product</c> names the
/// Guardian product this server runs for (<c>Server:Product</c>), when it is set.
/// </summary>
[ApiController]
public sealed class ProbeController(IConfiguration configuration) : ControllerBase
{
    [HttpGet("/")]
    public IActionResult Get()
    {
        if (configuration["Server:Product"] is { Length: > 0 } product)
            Response.Headers["X-PM-Product"] = product;
        return Ok();
    }
}
