using Guardian.EfCore.Context;
using Guardian.EfCore.Models.Settings;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Serilog;

namespace Guardian.Client.Service.Jobs;

/// <summary>
/// Schedules every <see cref="ClientJob"/> at the interval of the local client settings. A
/// setting of 0 or less (the server hands some out that way) takes the default the settings
/// store gives the column. A job already scheduled at its interval keeps its schedule.
/// </summary>
public sealed class ClientScheduler(ISchedulerFactory schedulerFactory, IClientSettingsRepository settingsRepository, IServiceScopeFactory scopes) : IClientScheduler
{
    private readonly ILogger _logger = Log.ForContext<ClientScheduler>();

    public async Task ScheduleJobs()
    {
        IScheduler scheduler = await schedulerFactory.GetScheduler();
        ClientSettings settings = await settingsRepository.GetSettings();

        foreach (ClientJob job in ClientJob.All)
        {
            int seconds = IntervalSeconds(job, settings);
            if (await scheduler.GetTrigger(new TriggerKey(job.Name, "client")) is ISimpleTrigger { RepeatInterval: var every }
                && every == TimeSpan.FromSeconds(seconds))
            {
                continue;
            }
            IJobDetail detail = JobBuilder.Create<ClientTaskJob>().WithIdentity(job.Key).Build();
            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity(job.Name, "client")
                .StartNow()
                .WithSimpleSchedule(s => s.WithIntervalInSeconds(seconds).RepeatForever())
                .Build();
            await scheduler.ScheduleJob(detail, [trigger], replace: true);
            _logger.Information("Job {Job} scheduled every {Seconds}s", job.Name, seconds);
        }
    }

    public async Task ShutdownScheduler()
    {
        IScheduler scheduler = await schedulerFactory.GetScheduler();
        await scheduler.Shutdown(waitForJobsToComplete: true);
    }

    private int IntervalSeconds(ClientJob job, ClientSettings settings)
    {
        if (job.IntervalSetting is null) return job.FixedIntervalSeconds!.Value;
        if (typeof(ClientSettings).GetProperty(job.IntervalSetting)!.GetValue(settings) is int seconds and > 0) return seconds;

        using IServiceScope scope = scopes.CreateScope();
        ClientSettingsContext context = scope.ServiceProvider.GetRequiredService<ClientSettingsContext>();
        return (int)context.Model.FindEntityType(typeof(ClientSettings))!.FindProperty(job.IntervalSetting)!.GetDefaultValue()!;
    }
}
