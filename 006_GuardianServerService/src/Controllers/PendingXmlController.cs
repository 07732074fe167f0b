using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Resources;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// A policy XML staged for one client (<c>folder/host.xml</c>) until the client acknowledges that
/// it applied it.
/// </summary>
public abstract class PendingXmlController(ICryptoHelper crypto, string folderStructure) : ClientApiController
{
    [HttpGet]
    public IActionResult Pending()
    {
        if (Hostname is not { } host) return BadRequest();
        string folder = Folder(folderStructure);
        string path = Path.Combine(folder, host + ".xml");
        return System.IO.File.Exists(path) ? Ok(FileMessages.For(crypto, folder, path)) : NoContent();
    }

    [HttpPost]
    public IActionResult Acknowledge()
    {
        if (Hostname is not { } host) return BadRequest();
        string path = Path.Combine(Folder(folderStructure), host + ".xml");
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        return Ok();
    }
}

/// <summary>The endpoint product's advanced policy configuration.</summary>
public class EsetXmlController(ICryptoHelper crypto) : PendingXmlController(crypto, FolderStructure.EsetXmlFolder);

/// <summary>The endpoint product's device control policy.</summary>
public class DeviceControlXmlController(ICryptoHelper crypto) : PendingXmlController(crypto, FolderStructure.DeviceControlXmlFolder);
