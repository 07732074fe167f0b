using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// Start, finish and outcome of one scheduled task's runs, as the task manager lists them.
/// </summary>
public sealed class TaskRecord(TaskEnum task, string? route = null)
{
    private readonly object _lock = new();
    private DateTimeOffset? _lastStarted, _lastFinished, _lastSucceeded;
    private bool? _lastFailed;

    /// <summary>A copy, so the task manager may fill in its next start.</summary>
    public TaskInformation Information
    {
        get
        {
            lock (_lock)
                return new TaskInformation
                {
                    TaskName = task, Route = route, LastStarted = _lastStarted, LastFinished = _lastFinished,
                    LastSucceeded = _lastSucceeded, LastFailed = _lastFailed,
                };
        }
    }

    /// <summary>
    /// Runs <paramref name="work"/>, which answers whether it did its work (false: it had nothing
    /// to do it for, such as no licence). A failure is recorded and passed on to the job.
    /// </summary>
    public async Task Run(Func<Task<bool>> work)
    {
        lock (_lock) _lastStarted = DateTimeOffset.UtcNow;
        bool done = false, failed = true;
        try
        {
            done = await work();
            failed = false;
        }
        finally
        {
            lock (_lock)
            {
                _lastFinished = DateTimeOffset.UtcNow;
                _lastFailed = failed;
                if (done) _lastSucceeded = _lastFinished;
            }
        }
    }
}
