using Guardian.Core.Resources;
using Guardian.Server.Service.Models.ApplicationLog;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The server's application log files, and the clients' own, which they send in under the server's
/// log folder (one folder per client).
/// </summary>
public class ApplicationLogController : ClientApiController
{
    [HttpGet]
    public IActionResult ListServerLogs() => Ok(Logs(Folder(FolderStructure.LogsFolder)));

    /// <summary>The server's own log files, for the console.</summary>
    [HttpGet]
    [AdminPipeOnly]
    public List<LogInformation> GetAllServerLogs() => Logs(Folder(FolderStructure.LogsFolder));

    /// <summary>The log files each client sent in, for the console.</summary>
    [HttpGet]
    [AdminPipeOnly]
    public List<ClientLog> GetAllClientLogs()
    {
        string folder = Folder(FolderStructure.LogsFolder);
        return Directory.Exists(folder)
            ? Directory.GetDirectories(folder).Order()
                .Select(client => new ClientLog { ClientName = Path.GetFileName(client), Logs = Logs(client) }).ToList()
            : [];
    }

    private static List<LogInformation> Logs(string folder) => Directory.Exists(folder)
        ? Directory.GetFiles(folder).Order()
            .Select(path => new LogInformation { LogTime = System.IO.File.GetLastWriteTimeUtc(path), LogLocation = path }).ToList()
        : [];

    [HttpPost]
    public async Task<IActionResult> Upload()
    {
        string fileName = Path.GetFileName(Request.Headers["X-FileName"].ToString());
        if (Hostname is not { } host || fileName.Length == 0) return BadRequest();
        await SaveUploadAsync(Folder(FolderStructure.LogsFolder), host, fileName);
        return Ok();
    }
}
