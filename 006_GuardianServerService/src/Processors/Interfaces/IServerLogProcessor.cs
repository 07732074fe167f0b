using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface IServerLogProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Sends the unsent server logs to the portal, then applies the retention (SendLogs).</summary>
    Task SendLogs();
}
