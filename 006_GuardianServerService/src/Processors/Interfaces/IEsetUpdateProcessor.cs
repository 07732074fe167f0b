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

    /// <summary>The update task (TaskEnum.EsetUpdate).</summary>
    Task DownloadUpdatesAsync();

    /// <summary>The weekly check tasks (TaskEnum.CheckWeeklyUpdatesByDatabase / ByApi).</summary>
    Task CheckWeeklyUpdatesAsync(bool byDatabase);
}
