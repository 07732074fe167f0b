using Guardian.Server.Service.Models.EsetUpdate;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.AspNetCore.Mvc;
using Quartz;

namespace Guardian.Server.Service.Controllers;

/// <summary>The endpoint product's updates for the console (admin pipe only): versions, download progress, mailbox state, update now.</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class EsetUpdatesController(IEsetUpdateProcessor updates, ISchedulerFactory schedulers) : ControllerBase
{
    [HttpGet]
    public Task<EsetUpdateViewModel> GetUpdateView() => updates.GetEsetUpdateFolderInformation();

    [HttpGet]
    public DownloadState GetDownloadState() => updates.GetDownloadState();

    [HttpGet]
    public EmailUpdateViewModel GetEmailUpdateView() => updates.GetEmailUpdateInformation();

    /// <summary>Runs the update task now, a weekly set over 20 MB only when allowed; 409 when it is not scheduled.</summary>
    [HttpPost]
    public async Task<IActionResult> PostLatestDownloads(bool allowBiggerThen20Mb)
    {
        updates.LargeDownloadAllowed = allowBiggerThen20Mb;
        return await ConsoleTasks.RunNowAsync(schedulers, TaskEnum.EsetUpdate) ? Ok() : Conflict();
    }
}
