using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Resources;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>The endpoint product's licence files the licence download keeps on the server.</summary>
public class LicenseController(ICryptoHelper crypto) : ClientApiController
{
    [HttpGet]
    public IActionResult Files()
    {
        if (Hostname is null) return BadRequest();
        var files = FileMessages.All(crypto, Folder(FolderStructure.EsetLicenseFolder));
        return files.Count == 0 ? NoContent() : Ok(files);
    }
}
