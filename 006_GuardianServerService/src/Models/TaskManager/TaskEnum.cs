namespace Guardian.Server.Service.Models.TaskManager;

/// <summary>
/// The server's scheduled tasks. The numbers travel to the console, so none may be renumbered.
/// </summary>
public enum TaskEnum
{
    EsetUpdate = 1,
    NetworkScan = 2,
    SendClientInfo = 3,
    SendLogcollector = 4,
    SendLogs = 5,
    DownloadLicenses = 6,
    SyncSettings = 7,
    SyncEsetXml = 8,
    GetSettings = 9,
    CheckWeeklyUpdatesByDatabase = 10,
    CheckWeeklyUpdatesByApi = 11,
    DownloadAwarenessData = 12,
}
