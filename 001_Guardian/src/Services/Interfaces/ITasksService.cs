/*
 * Lists server tasks and starts one by TaskEnum, with the same signatures as the server client's
 * task calls.
 */
using Guardian.Clients.GuardianServerService.Models.Tasks;

namespace Guardian.Services.Interfaces
{
    public interface ITasksService
    {
        Task<List<TaskInformation>> GetTasksAsync(CancellationToken cancellationToken = default);

        Task<bool> StartTaskAsync(TaskEnum task, CancellationToken cancellationToken = default);
    }
}
