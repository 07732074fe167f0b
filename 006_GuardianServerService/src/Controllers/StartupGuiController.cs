using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>Console start-up routes (admin pipe only).</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class StartupGuiController : ControllerBase
{
    [HttpGet]
    public string GetVersion() => Program.Version;
}
