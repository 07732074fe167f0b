using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Models.TaskManager;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Listener;

namespace Guardian.Server.Service.Controllers;

/// <summary>Runs a scheduled server task now, for the console routes that ask for one.</summary>
public static class ConsoleTasks
{
    /// <summary>
    /// False when the task has no job in the scheduler. With <paramref name="wait"/> it returns
    /// when the run has ended (or the request is given up).
    /// </summary>
    public static async Task<bool> RunNowAsync(ISchedulerFactory schedulers, TaskEnum task, bool wait = false, CancellationToken cancellationToken = default)
    {
        IScheduler scheduler = await schedulers.GetScheduler(cancellationToken);
        JobKey job = TaskTriggerKeys.JobFor(task);
        if (!await scheduler.CheckExists(job, cancellationToken)) return false;
        if (!wait)
        {
            await scheduler.TriggerJob(job, cancellationToken);
            return true;
        }

        RunEnded ended = new("console-" + Guid.NewGuid().ToString("N"));
        scheduler.ListenerManager.AddJobListener(ended, KeyMatcher<JobKey>.KeyEquals(job));
        try
        {
            await scheduler.TriggerJob(job, cancellationToken);
            await ended.Done.Task.WaitAsync(cancellationToken);
        }
        finally
        {
            scheduler.ListenerManager.RemoveJobListener(ended.Name);
        }
        return true;
    }

    /// <summary>
    /// The last run's start and finish as the task's processor recorded them, its trigger's next
    /// run (null when it is not scheduled), and whether it runs now.
    /// </summary>
    public static async Task<(DateTimeOffset? Started, DateTimeOffset? Finished, DateTimeOffset? Next, bool Running)> StateAsync(ISchedulerFactory schedulers, TaskInformation task)
    {
        IScheduler scheduler = await schedulers.GetScheduler();
        ITrigger? trigger = TaskTriggerKeys.For(task.TaskName) is { } key ? await scheduler.GetTrigger(key) : null;
        bool running = (await scheduler.GetCurrentlyExecutingJobs()).Any(j => j.JobDetail.Key.Equals(TaskTriggerKeys.JobFor(task.TaskName)));
        return (task.LastStarted, task.LastFinished, trigger?.GetNextFireTimeUtc(), running);
    }

    private sealed class RunEnded(string name) : JobListenerSupport
    {
        public override string Name { get; } = name;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException? jobException, CancellationToken cancellationToken = default)
        {
            Done.TrySetResult();
            return Task.CompletedTask;
        }
    }
}
