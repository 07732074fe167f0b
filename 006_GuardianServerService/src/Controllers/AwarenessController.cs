using Guardian.Core.Models.Awareness;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Models.TaskManager;
using Microsoft.AspNetCore.Mvc;
using Quartz;

namespace Guardian.Server.Service.Controllers;

/// <summary>
/// The crew's awareness exam results for the console (admin pipe only); a refresh and the exam
/// sync run the awareness task first.
/// </summary>
[ApiController]
[AdminPipeOnly]
public class AwarenessController(IGeneralRepository general, ISchedulerFactory schedulers) : ControllerBase
{
    [HttpGet("Awareness/GetAwarenessData")]
    public async Task<List<AwarenessInputData>> GetAwarenessData(bool refresh, CancellationToken cancellationToken)
    {
        if (refresh)
        {
            await ConsoleTasks.RunNowAsync(schedulers, TaskEnum.DownloadAwarenessData, wait: true, cancellationToken);
        }
        return (await general.GetAwarenessData()).OrderByDescending(a => a.CompletedAt).Select(a => new AwarenessInputData
        {
            Id = a.Id,
            Examinee_name = a.ExamineeName,
            Examinee_id = a.ExamineeId,
            Email = a.Email,
            Passed = a.Passed,
            Ratio = a.Ratio,
            Started_at = a.StartedAt,
            Completed_at = a.CompletedAt,
            Signoff_date = a.SignoffDate,
        }).ToList();
    }

    /// <summary>Syncs the exams with the portal now: 409 when the awareness task is not scheduled.</summary>
    [HttpPost("Api/Awareness/Sync/Exams")]
    public async Task<IActionResult> SyncExams(CancellationToken cancellationToken)
        => await ConsoleTasks.RunNowAsync(schedulers, TaskEnum.DownloadAwarenessData, wait: true, cancellationToken) ? Ok() : Conflict();
}
