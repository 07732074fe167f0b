/*
 * Gives each TaskEnum value a readable English label for display, and labels any value with no
 * name by its number.
 */
using Guardian.Clients.GuardianServerService.Models.Tasks;

namespace Guardian.Helpers;

/// <summary>
/// Plain English names for the server's scheduled tasks.
/// </summary>
public static class TaskDisplayName
{
    /// <summary>
    /// An unlisted value does not throw but shows its number; an unnamed value of 20 reads "Task
    /// 20".
    /// </summary>
    public static string For(TaskEnum task)
        => task switch
        {
            TaskEnum.EsetUpdate => "Download engine updates",
            TaskEnum.NetworkScan => "Network discovery scan",
            TaskEnum.SendClientInfo => "Send client state to the portal",
            TaskEnum.SendLogcollector => "Send collected logs to the portal",
            TaskEnum.SendLogs => "Send server logs to the portal",
            TaskEnum.DownloadLicenses => "Download licenses",
            TaskEnum.SyncSettings => "Send settings to the portal",
            TaskEnum.SyncEsetXml => "Download the protection configuration",
            TaskEnum.GetSettings => "Get settings from the portal",
            TaskEnum.CheckWeeklyUpdatesByDatabase => "Check weekly updates (database)",
            TaskEnum.CheckWeeklyUpdatesByApi => "Check weekly updates (API)",
            TaskEnum.DownloadAwarenessData => "Download awareness data",
            _ => $"Task {(int)task}"
        };
}
