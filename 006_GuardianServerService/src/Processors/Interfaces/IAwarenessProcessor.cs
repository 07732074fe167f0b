using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface IAwarenessProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Downloads the crew's awareness results from the portal (DownloadAwarenessData).</summary>
    Task DownloadAwarenessData();
}
