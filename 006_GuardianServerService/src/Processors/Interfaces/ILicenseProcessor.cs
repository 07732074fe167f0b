using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

public interface ILicenseProcessor
{
    TaskInformation GetTaskInformation();
    /// <summary>Downloads the endpoint product's licence files from the portal (DownloadLicenses).</summary>
    Task DownloadLicenses();
}
