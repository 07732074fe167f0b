using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>The console's task manager: the scheduled tasks and a start now (admin pipe only).</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class TaskManagerController(ITaskManagerProcessor taskManager) : ControllerBase
{
    [HttpGet]
    public Task<TaskManagerViewModel> GetTaskManagerView() => taskManager.MapTaskManagerView();

    [HttpPost]
    public async Task<IActionResult> PostStartTask([FromQuery(Name = "Task")] TaskEnum? task)
    {
        await taskManager.StartTask(task);
        return Ok();
    }
}
