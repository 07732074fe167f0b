/*
 * Declares how the service queries and drives a local ESET installation. It reads application,
 * license, protection, activation and update status and several kinds of logs. It also applies
 * licenses, configuration and policies and starts scans or log collection. The status and log
 * queries return nullable results, so callers must handle null.
 */
using Guardian.Core.Models.Eset;

namespace Guardian.Core.ESETTools;

public interface IEsetInformation
{
    Task<RMMStatusApplication?> GetApplicationInfoAsync();
    Task<RMMStatusLicense?> GetLicenseInfoAsync();

    Task AddLicenseAsync(string licensePath);

    Task UpdateUpdatesAsync();

    Task<RMMStatusProtection?> GetStatusProtectionAsync();
    Task ExecuteLogcollector(string arguments);
    Task<RMMStatusActivation?> GetStatusActivationAsync();


    /// <summary>
    /// Starts a scan on the Windows ESET installation
    /// </summary>
    Task StartScan();

    Task<RMMLogAll?> GetLogsAllAsync(string startDate = "");

    Task<RMMLogWarn?> GetWarnLogsAsync(string startDate = "");
    Task<RMMStatusActivation?> SetConfigurationAsync(string configFilePath);

    Task GetEsetConfiguration(string saveEsetConfigurationPath);
    Task SetPolicies(string base64PolicyString);

    bool CheckEkrnAvailability();
    List<EsetComponentInfo> GetInstalledComponents();
    Task<RMMLogDeviceController?> GetDeviceControlLogsAsync();
    Task<RMMStatusUpdate?> GetUpdateStatusAsync();
    Task<RMMLogScan?> GetScanLogsAsync();
}

/// <summary>
/// Unknown is the first member and so the default zero value.
/// </summary>
public enum EsetActivationState
{
    Unknown,
    Activated,
    NotActivated,
    LicenseExpired
}
