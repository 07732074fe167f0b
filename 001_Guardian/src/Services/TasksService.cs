/*
 * Forwards task listing and task starts to the server client, passing cancellation through and
 * adding no handling of its own.
 */
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public class TasksService : ITasksService
{
    private readonly IServerServiceClient _client;

    public TasksService(IServerServiceClient client)
    {
        _client = client;
    }

    public Task<List<TaskInformation>> GetTasksAsync(CancellationToken cancellationToken = default)
    {
        return _client.GetTasksAsync(cancellationToken);
    }

    /// <summary>
    /// The Boolean comes straight from the client's StartTaskAsync.
    /// </summary>
    public Task<bool> StartTaskAsync(TaskEnum task, CancellationToken cancellationToken = default)
    {
        return _client.StartTaskAsync(task, cancellationToken);
    }
}
