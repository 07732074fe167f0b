using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface ITaskManagerProcessor
{
    Task<TaskManagerViewModel> MapTaskManagerView();
    Task StartTask(TaskEnum? task);
}
