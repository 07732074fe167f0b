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

    /// <summary>
    /// The download in progress (or held back): the files of the set or daily index being fetched,
    /// as totals, and those already present.
    /// </summary>
    DownloadState GetDownloadState();

    /// <summary>The console's allowance for the next update run: a weekly set over 20 MB may be fetched.</summary>
    bool LargeDownloadAllowed { get; set; }

    /// <summary>True while a weekly set waits for that allowance; the download state holds its totals.</summary>
    bool DownloadHeldBack { get; }

    /// <summary>When the update mailbox was last reached, and whether the sign-in worked.</summary>
    EmailUpdateViewModel GetEmailUpdateInformation();

    /// <summary>The update task (TaskEnum.EsetUpdate).</summary>
    Task DownloadUpdatesAsync();

    /// <summary>The weekly check tasks (TaskEnum.CheckWeeklyUpdatesByDatabase / ByApi).</summary>
    Task CheckWeeklyUpdatesAsync(bool byDatabase);
}
