using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface ILogcollectorProcessor
{
    TaskInformation GetTaskInformation();
}
