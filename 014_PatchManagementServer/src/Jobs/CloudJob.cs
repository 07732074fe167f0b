using Microsoft.Extensions.Logging;
using Patch.Management.Server.Timing;
using Quartz;

namespace Patch.Management.Server.Jobs;

/// <summary>
/// A scheduled job that reaches the cloud. A run that did not do its work (the cloud refused it or
/// could not be reached) fails with a <see cref="JobExecutionException"/>, and the job runs again after
/// a wait that grows with each failure in a row (<see cref="ServerTimings.CloudJobRetry"/>), before its
/// own interval comes round. Runs of one job never overlap.
/// </summary>
[DisallowConcurrentExecution]
[PersistJobDataAfterExecution]
public abstract class CloudJob(ILogger logger) : IJob
{
    private const string FailuresKey = "failures";

    /// <summary>The one trigger that carries a failed job's next try.</summary>
    public static TriggerKey RetryTrigger(JobKey job) => new(job.Name + "-retry", "retry");

    public async Task Execute(IJobExecutionContext context)
    {
        var data = context.JobDetail.JobDataMap;
        try
        {
            await RunAsync(context.CancellationToken);
            data.Put(FailuresKey, 0);
        }
        catch (Exception ex) when (!context.CancellationToken.IsCancellationRequested)
        {
            var failures = data.ContainsKey(FailuresKey) ? data.GetInt(FailuresKey) : 0;
            data.Put(FailuresKey, failures + 1);
            var wait = ServerTimings.CloudJobRetry.Ceiling(failures);
            logger.LogError("Job {Job} failed: {Message}; it runs again in {Wait}", context.JobDetail.Key, ex.Message, wait);
            var retry = TriggerBuilder.Create().WithIdentity(RetryTrigger(context.JobDetail.Key)).ForJob(context.JobDetail)
                .StartAt(DateTimeOffset.UtcNow + wait).Build();
            if (await context.Scheduler.CheckExists(retry.Key))
                await context.Scheduler.RescheduleJob(retry.Key, retry);
            else
                await context.Scheduler.ScheduleJob(retry);
            throw new JobExecutionException(ex, refireImmediately: false);
        }
    }

    /// <summary>One run; an exception fails it.</summary>
    protected abstract Task RunAsync(CancellationToken ct);
}

/// <summary>A run that ended without doing its work.</summary>
public sealed class CloudJobException(string message) : Exception(message);
