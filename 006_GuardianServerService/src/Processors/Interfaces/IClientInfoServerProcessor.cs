using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface IClientInfoServerProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Sends the client inventory to the portal (SendClientInfo).</summary>
    Task SendClientInfo();
}
