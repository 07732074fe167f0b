using Guardian.Server.Service.Models.EsetUpdate;
using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface IEsetUpdateProcessor
{
    TaskInformation GetTaskInformation();
    TaskInformation GetDatabaseCheckTaskInformation();
    TaskInformation GetWeeklyCheckTaskInformation();
    Task CheckWeeklyUpdateFilesCompleteAsync(bool byDatabase);
    Task<EsetUpdateViewModel> GetEsetUpdateFolderInformation();

    /// <summary>The weekly download in progress: the files in the download folder so far.</summary>
    DownloadState GetDownloadState();

    /// <summary>When the update mailbox was last reached, and whether the sign-in worked.</summary>
    EmailUpdateViewModel GetEmailUpdateInformation();

    /// <summary>The update task (TaskEnum.EsetUpdate).</summary>
    Task DownloadUpdatesAsync();

    /// <summary>The weekly check tasks (TaskEnum.CheckWeeklyUpdatesByDatabase / ByApi).</summary>
    Task CheckWeeklyUpdatesAsync(bool byDatabase);
}
