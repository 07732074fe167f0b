using Guardian.Core.Resources;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>A client's research result, kept per client under Data/Research.</summary>
public class ResearchController : ClientApiController
{
    [HttpPost]
    public async Task<IActionResult> Upload()
    {
        if (Hostname is not { } host) return BadRequest();
        await SaveUploadAsync(Path.Combine(Folder(FolderStructure.DataFolder), "Research"), host, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}.json");
        return Ok();
    }
}
