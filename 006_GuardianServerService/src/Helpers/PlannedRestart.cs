using Guardian.Server.Service.Ingest;
using Quartz;
using Serilog;

namespace Guardian.Server.Service.Helpers;

/// <summary>
/// Ends the process on purpose so that the service's recovery starts it again: the scheduler stops
/// after its running jobs, the queued client logs are written, then the process exits with a
/// failure code.
/// </summary>
public static class PlannedRestart
{
    public static async Task RunAsync(
        string reason,
        LogIngestQueue? ingestQueue,
        ISchedulerFactory? schedulerFactory,
        ILogger logger,
        Action<int> exit,
        TimeSpan? drainTimeout,
        int? exitCode,
        CancellationToken cancellationToken)
    {
        logger.Warning("Restarting the service: {Reason}", reason);

        if (schedulerFactory is not null)
        {
            foreach (IScheduler scheduler in await schedulerFactory.GetAllSchedulers(cancellationToken))
            {
                await scheduler.Shutdown(waitForJobsToComplete: true, cancellationToken);
            }
        }

        if (ingestQueue is not null)
        {
            await ingestQueue.DrainAsync(drainTimeout ?? TimeSpan.FromSeconds(30));
        }

        // A non-zero code counts as a failure, which is what the recovery restarts on.
        exit(exitCode ?? 1);
    }
}
