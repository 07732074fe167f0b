/*
 * Builds the task manager view by collecting task descriptions from the processors and filling in
 * each task's next run time from the Quartz scheduler, and lets a caller run a scheduled task at
 * once. The task list depends on the license type in the writable credential options: OEM installs
 * list only the update and client info tasks, while every other install lists the tasks of all
 * processors. Both methods find triggers through TaskTriggerKeys, so a task only shows a
 * scheduler-based next start, or can be started, when it has a key mapping and a trigger
 * registered with the scheduler.
 */
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.Extensions.Options;
using Quartz;
using Serilog;

namespace Guardian.Server.Service.Processors;

public class TaskManagerProcessor : ITaskManagerProcessor
{
    private readonly IClientInfoServerProcessor _clientInfoServerProcessor;
    private readonly IAwarenessProcessor _awarenessProcessor;
    private readonly IEsetUpdateProcessor _esetUpdateProcessor;
    private readonly IEsetXmlProcessor _esetXmlProcessor;
    private readonly ILicenseProcessor _licenseProcessor;
    private readonly ILogcollectorProcessor _logcollectorProcessor;
    private readonly INetworkScanProcessor _networkScanProcessor;
    private readonly ISchedulerFactory _schedulerFactory;
    private readonly IServerLogProcessor _serverLogProcessor;
    private readonly ISettingsProcessor _settingsProcessor;
    private readonly IServerSettingsRepository _settingsRepository;
    private readonly IWritableOptions<CredentialOptions> _credentialOptions;

    public TaskManagerProcessor
    (IEsetUpdateProcessor esetUpdateProcessor,
     INetworkScanProcessor networkScanProcessor,
     IClientInfoServerProcessor clientInfoServerProcessor,
     ILogcollectorProcessor logcollectorProcessor,
     IServerLogProcessor serverLogProcessor,
     ISchedulerFactory schedulerFactory,
     ILicenseProcessor licenseProcessor,
     ISettingsProcessor settingsProcessor,
     IEsetXmlProcessor esetXmlProcessor,
     IAwarenessProcessor awarenessProcessor,
     IServerSettingsRepository settingsRepository,
     IWritableOptions<CredentialOptions> credentialOptions)
    {
        _esetUpdateProcessor = esetUpdateProcessor;
        _networkScanProcessor = networkScanProcessor;
        _clientInfoServerProcessor = clientInfoServerProcessor;
        _logcollectorProcessor = logcollectorProcessor;
        _serverLogProcessor = serverLogProcessor;
        _schedulerFactory = schedulerFactory;
        _licenseProcessor = licenseProcessor;
        _settingsProcessor = settingsProcessor;
        _esetXmlProcessor = esetXmlProcessor;
        _awarenessProcessor = awarenessProcessor;
        _settingsRepository = settingsRepository;
        _credentialOptions = credentialOptions;
    }


    public async Task<TaskManagerViewModel> MapTaskManagerView()
    {
        TaskManagerViewModel result;
        // The null-conditional chain means that missing options or a missing value do not match
        // OEM, so they fall through to the full task list.
        if (_credentialOptions?.Value?.LicenseType == LicenseTypeEnum.OEM)
        {
            result = new TaskManagerViewModel
            {
                Tasks = new List<TaskInformation>
                {
                    _esetUpdateProcessor.GetTaskInformation(),
                    _clientInfoServerProcessor.GetTaskInformation()
                }
            };

            // For OEM installs, the update method comes from the credential options rather than
            // from the settings repository, so this branch makes no database call.
            if (_credentialOptions?.Value?.AntiVirusUpdateEmailSettings?.UpdateMethodType ==
                EfCore.Models.Settings.UpdateSettings.Database)
            {
                result.Tasks.Add(_esetUpdateProcessor.GetDatabaseCheckTaskInformation());
                result.Tasks.Add(_esetUpdateProcessor.GetWeeklyCheckTaskInformation());
            }
        }
        else
        {
            result = new TaskManagerViewModel
            {
                Tasks = new List<TaskInformation>
                {
                    _esetUpdateProcessor.GetTaskInformation(),
                    _clientInfoServerProcessor.GetTaskInformation(),
                    _licenseProcessor.GetTaskInformation(),
                    _networkScanProcessor.GetTaskInformation(),
                    _logcollectorProcessor.GetTaskInformation(),
                    _serverLogProcessor.GetTaskInformation(),
                    _settingsProcessor.GetSyncSettingsTaskInformation(),
                    _settingsProcessor.GetGetSettingsTaskInformation(),
                    _esetXmlProcessor.GetTaskInformation(),
                    _awarenessProcessor.GetTaskInformation()
                }
            };

            // Other installs read the update method from the stored server settings. When it is
            // Database, the two extra check tasks are appended after the ten standard ones.
            var settings = await _settingsRepository.GetSettings();
            if (settings.UpdateSetting == EfCore.Models.Settings.UpdateSettings.Database)
            {
                result.Tasks.Add(_esetUpdateProcessor.GetDatabaseCheckTaskInformation());
                result.Tasks.Add(_esetUpdateProcessor.GetWeeklyCheckTaskInformation());
            }
        }

        var scheduler = await _schedulerFactory.GetScheduler();
        // Tasks with no key mapping or no registered trigger keep whatever NextStart their
        // processor gave them.
        foreach (var taskInfo in result.Tasks)
        {
            var triggerKey = TaskTriggerKeys.For(taskInfo.TaskName);
            if (triggerKey == null) continue;
            var trigger = await scheduler.GetTrigger(triggerKey);
            var nextFire = trigger?.GetNextFireTimeUtc();
            // The value is only overwritten when the trigger has a future fire time. A trigger
            // that will not fire again leaves the processor's value in place.
            if (nextFire.HasValue) taskInfo.NextStart = nextFire;
        }

        return result;
    }

    /// <summary>
    /// A null task returns without contacting the scheduler. An unmapped or unregistered task logs
    /// a warning and returns without an exception.
    /// </summary>
    public async Task StartTask(TaskEnum? task)
    {
        if (task == null)
            return;

        var scheduler = await _schedulerFactory.GetScheduler();
        var trigger = TaskTriggerKeys.For(task.Value);
        if (trigger == null)
        {
            Log.Warning("StartTask: no trigger key mapping for {Task}", task);
            return;
        }

        var oldTrigger = await scheduler.GetTrigger(trigger);
        if (oldTrigger == null)
        {
            Log.Warning("StartTask: trigger {Key} not registered for {Task} — job not scheduled at startup", trigger, task);
            return;
        }
        // TriggerJob runs the job now as a one-off. It does not move the trigger's own schedule,
        // which the next block handles.
        await scheduler.TriggerJob(oldTrigger.JobKey);

        // For repeating simple triggers, the regular schedule restarts from the manual run. For
        // example, with a one-hour interval and a manual start at 10:00, the next automatic run
        // moves to 11:00. Triggers of other kinds, and simple triggers with a zero interval, keep
        // their schedule.
        if (oldTrigger is ISimpleTrigger simple && simple.RepeatInterval > TimeSpan.Zero)
        {
            // The new trigger reuses the old trigger's key and job, so RescheduleJob replaces it
            // in place. RepeatForever drops any repeat count the original trigger had.
            var newTrigger = TriggerBuilder.Create()
                .WithIdentity(oldTrigger.Key)
                .ForJob(oldTrigger.JobKey)
                .StartAt(DateTimeOffset.UtcNow.Add(simple.RepeatInterval))
                .WithSimpleSchedule(b => b.WithInterval(simple.RepeatInterval).RepeatForever())
                .Build();
            await scheduler.RescheduleJob(oldTrigger.Key, newTrigger);
        }
    }
}
