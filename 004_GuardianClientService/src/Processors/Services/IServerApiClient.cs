using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Services;

/// <summary>
/// All HTTP traffic from the client. Each upload method takes the <em>whole</em> JSON body.
/// </summary>
public interface IServerApiClient
{
    /// <summary>
    /// serverIp and hostname are passed on every call; the client holds no server address of its
    /// own.
    /// </summary>
    Task UploadEsetLogsAsync(string serverIp, string hostname, string json, CancellationToken ct = default);
    Task UploadClientInfoAsync(string serverIp, string hostname, string json, CancellationToken ct = default);
    Task UploadShutdownAsync(string serverIp, string hostname, string json, CancellationToken ct = default);
    Task UploadResearchAsync(string serverIp, string hostname, string json, CancellationToken ct = default);

    /// <summary>Uploads one of the client's application log files.</summary>
    Task UploadApplicationLogAsync(string serverIp, string hostname, string fileName, string content, CancellationToken ct = default);

    /// <summary>The management agent's install_config.ini for this client; empty when there is none.</summary>
    Task<string> GetEsetProtectConfigAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>The list of application log file names.</summary>
    Task<string> GetApplicationLogsListAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>The settings for this client.</summary>
    Task<string> GetSettingsForClientAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>Posts the client's update manifest and hands back the server's answer.</summary>
    Task<string> PostEsetUpdateManifestAsync(string serverIp, string hostname, string clientManifestJson, CancellationToken ct = default);

    /// <summary>The license files.</summary>
    Task<string> GetLicenseFilesAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>The pending Advanced Policy Configuration XML.</summary>
    Task<string> GetPendingEsetXmlAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>Acknowledges the pending Advanced Policy Configuration XML.</summary>
    Task AcknowledgeEsetXmlAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>The envelope of the pending device control XML.</summary>
    Task<string> GetPendingDeviceControlXmlAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>Acknowledges the pending device control XML.</summary>
    Task AcknowledgeDeviceControlXmlAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>The server's request for a diagnostics file, or null.</summary>
    Task<string?> GetLogcollectorTriggerAsync(string serverIp, string hostname, CancellationToken ct = default);

    /// <summary>Uploads the diagnostics file.</summary>
    Task UploadLogcollectorAsync(
        string serverIp, string hostname, string fileName, string json, CancellationToken ct = default);
}
