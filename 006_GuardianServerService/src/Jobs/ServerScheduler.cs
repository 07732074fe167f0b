using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Quartz;
using Serilog;

namespace Guardian.Server.Service.Jobs;

/// <summary>
/// Schedules one <see cref="TaskJob"/> per registered <see cref="ServerTask"/>, repeating at the
/// interval the server settings give it.
/// </summary>
public sealed class ServerScheduler(ISchedulerFactory schedulerFactory, IServerSettingsRepository settingsRepository, IEnumerable<ServerTask> tasks)
{
    private readonly ILogger _logger = Log.ForContext<ServerScheduler>();

    public async Task ScheduleJobs()
    {
        IScheduler scheduler = await schedulerFactory.GetScheduler();
        ServerSettings settings = await settingsRepository.GetSettings();

        foreach (ServerTask task in tasks)
        {
            int? seconds = TaskTriggerKeys.IntervalSeconds(task.Task, settings) ?? task.DefaultIntervalSeconds;
            if (seconds is not > 0)
            {
                _logger.Warning("Task {Task} has no interval; it is not scheduled", task.Task);
                continue;
            }

            IJobDetail job = JobBuilder.Create<TaskJob>()
                .WithIdentity(TaskTriggerKeys.JobFor(task.Task))
                .UsingJobData(TaskJob.TaskKey, (int)task.Task)
                .Build();
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity(TaskTriggerKeys.For(task.Task)!)
                .StartNow()
                .WithSimpleSchedule(s => s.WithIntervalInSeconds(seconds.Value).RepeatForever())
                .Build();
            await scheduler.ScheduleJob(job, [trigger], replace: true);
            _logger.Information("Task {Task} scheduled every {Seconds}s", task.Task, seconds);
        }
    }
}
