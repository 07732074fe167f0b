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
}
