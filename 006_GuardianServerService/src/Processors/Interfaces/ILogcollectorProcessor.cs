using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface ILogcollectorProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Sends the clients' collected logs to the portal (SendLogcollector).</summary>
    Task SendLogcollector();
}
