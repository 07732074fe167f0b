using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Quartz.Spi;

namespace Patch.Management.Server.Jobs;

/// <summary>One scheduled job: its key, its Quartz job class and the interval it repeats on.</summary>
public sealed record ServerJob(JobKey Key, Type JobType, TimeSpan Interval);

/// <summary>Schedules the registered <see cref="ServerJob"/>s, each starting now and repeating on its interval.</summary>
public sealed class ServerScheduler(ISchedulerFactory schedulerFactory, IEnumerable<ServerJob> jobs,
    ILogger<ServerScheduler> logger) : IServerScheduler
{
    public async Task ScheduleJobs()
    {
        var scheduler = await schedulerFactory.GetScheduler();
        foreach (var job in jobs)
        {
            var detail = JobBuilder.Create(job.JobType).WithIdentity(job.Key).Build();
            var trigger = TriggerBuilder.Create()
                .ForJob(job.Key)
                .StartNow()
                .WithSimpleSchedule(s => s.WithInterval(job.Interval).RepeatForever())
                .Build();
            await scheduler.ScheduleJob(detail, [trigger], replace: true);
            logger.LogInformation("Job {Job} scheduled every {Interval}", job.Key, job.Interval);
        }
    }

    public async Task ShutdownScheduler()
    {
        var scheduler = await schedulerFactory.GetScheduler();
        if (!scheduler.IsShutdown)
            await scheduler.Shutdown(waitForJobsToComplete: true);
    }
}

/// <summary>Creates each job from the host's services; the job's own dependencies come from there.</summary>
public sealed class ServerJobFactory(IServiceProvider services) : IJobFactory
{
    public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler) =>
        (IJob)ActivatorUtilities.CreateInstance(services, bundle.JobDetail.JobType);

    public void ReturnJob(IJob job) => (job as IDisposable)?.Dispose();
}
