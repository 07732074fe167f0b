using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Services;

/// <summary>Applies what the server sends: validate, then write.</summary>
public interface IServerPayloadApplier
{
    /// <summary>
    /// Applies the agent's settings document.
    /// </summary>
    Task ApplySettingsFromJsonAsync(string json, CancellationToken ct = default);

    /// <summary>Applies the license files named in the manifest.</summary>
    Task ApplyLicenseManifestAsync(string serverIp, string manifestJson, CancellationToken ct = default);

    /// <summary>
    /// Applies the update files named in the manifest.
    /// </summary>
    Task ApplyEsetUpdateManifestAsync(string serverIp, string manifestJson, CancellationToken ct = default);

    /// <summary>
    /// Applies the server-staged Advanced Policy Configuration XML.
    /// </summary>
    Task ApplyPendingEsetXmlAsync(string xmlJson, CancellationToken ct = default);

    /// <summary>
    /// Applies the server-staged device control XML.
    /// </summary>
    Task ApplyPendingDeviceControlXmlAsync(string xmlJson, CancellationToken ct = default);

    /// <summary>
    /// Runs the server's logcollector request described by the trigger.
    /// </summary>
    Task ApplyLogcollectorTriggerAsync(string? triggerJson, CancellationToken ct = default);
}
