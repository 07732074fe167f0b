using Guardian.Server.Service.Models.TaskManager;

namespace Guardian.Server.Service.Processors.Interfaces;

/// <summary>
/// Settings sync to the portal (SyncSettings) and settings download from it (GetSettings).
/// </summary>
public interface ISettingsProcessor
{
    TaskInformation GetSyncSettingsTaskInformation();
    TaskInformation GetGetSettingsTaskInformation();
    /// <summary>Sends the server and client settings to the portal (SyncSettings).</summary>
    Task SyncSettings();
    /// <summary>Takes the portal's acknowledgements, then applies its settings changes and actions (GetSettings).</summary>
    Task GetSettings();
}
