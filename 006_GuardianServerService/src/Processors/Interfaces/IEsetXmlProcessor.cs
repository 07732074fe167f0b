using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface IEsetXmlProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Downloads the clients' policy XML from the portal (SyncEsetXml).</summary>
    Task SyncEsetXml();
}
