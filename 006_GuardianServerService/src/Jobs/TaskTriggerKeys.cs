using Guardian.EfCore.Models.Settings;
using Guardian.Server.Service.Models.TaskManager;
using Quartz;

namespace Guardian.Server.Service.Jobs;

/// <summary>
/// Names the Quartz job and trigger of each server task, and the server setting that sets its
/// interval.
/// </summary>
public static class TaskTriggerKeys
{
    public const string Group = "tasks";

    /// <summary>Null for a value that names no task.</summary>
    public static TriggerKey? For(TaskEnum task)
        => Enum.IsDefined(task) ? new TriggerKey(task + "-trigger", Group) : null;

    public static JobKey JobFor(TaskEnum task) => new(task.ToString(), Group);

    /// <summary>
    /// The task's interval in seconds from the server settings; null where the settings hold none
    /// (the task's processor then brings its own).
    /// </summary>
    public static int? IntervalSeconds(TaskEnum task, ServerSettings settings) => task switch
    {
        TaskEnum.EsetUpdate => settings.DownloadEsetUpdatesSeconds,
        TaskEnum.NetworkScan => settings.NetworkScanIntervalSeconds,
        TaskEnum.SendClientInfo => settings.SendClientInfoToApiIntervalSeconds,
        TaskEnum.SendLogcollector => settings.SendLogCollectorToApiIntervalSeconds,
        TaskEnum.SendLogs => settings.SendLogDataToApiIntervalSeconds,
        TaskEnum.DownloadLicenses => settings.DownloadLicenseIntervalSeconds,
        TaskEnum.SyncSettings => settings.SettingsSyncIntervalSeconds,
        TaskEnum.SyncEsetXml => settings.EsetXmlSettingsSyncIntervalSeconds,
        TaskEnum.GetSettings => settings.SettingsGetIntervalSeconds,
        TaskEnum.CheckWeeklyUpdatesByDatabase => settings.CheckWeeklyUpdatesByDatabase,
        TaskEnum.CheckWeeklyUpdatesByApi => settings.CheckWeeklyUpdatesByApi,
        _ => null,
    };
}
