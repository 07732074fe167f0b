using Microsoft.Extensions.Configuration;

namespace Patch.Management.Core.Helpers.Endpoint;

/// <summary>One platform backend: its API base address (no trailing slash).</summary>
public sealed class PmBackend
{
    public PmBackend(string apiBase) => ApiBase = (apiBase ?? string.Empty).TrimEnd('/');

    public string ApiBase { get; }
}

/// <summary>The platform backends the server talks to besides the main API (<see cref="PmEndpoints"/>).</summary>
public interface IPmBackends
{
    /// <summary>Packages and devices: LAN keys, reboot-state reports.</summary>
    PmBackend Packages { get; }

    /// <summary>The Windows Update plane.</summary>
    PmBackend WindowsUpdate { get; }
}

/// <summary>
/// The backends from settings, read on every access: <c>PmBackends:Packages:ApiBase</c> (else the main
/// API, <see cref="PmEndpoints.ApiBaseKey"/>) and <c>PmBackends:WindowsUpdate:ApiBase</c> (else the
/// packages backend). No address is built in.
/// </summary>
public sealed class PmBackends : IPmBackends
{
    public const string PackagesKey = "PmBackends:Packages:ApiBase";
    public const string WindowsUpdateKey = "PmBackends:WindowsUpdate:ApiBase";

    private readonly IConfiguration _configuration;

    public PmBackends(IConfiguration configuration) =>
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

    public PmBackend Packages => new(Setting(PackagesKey) ?? Setting(PmEndpoints.ApiBaseKey) ?? string.Empty);

    public PmBackend WindowsUpdate => Setting(WindowsUpdateKey) is { } own ? new PmBackend(own) : Packages;

    private string? Setting(string key) => string.IsNullOrWhiteSpace(_configuration[key]) ? null : _configuration[key]!.Trim();
}

/// <summary>Which backend a stream goes to, and what the LAN is told about it.</summary>
public static class PmBackendRouting
{
    /// <summary>True when the Windows Update plane has an address of its own (and so its own authorization).</summary>
    public static bool WindowsUpdateIsSeparate(IPmBackends backends)
    {
        ArgumentNullException.ThrowIfNull(backends);
        var wu = backends.WindowsUpdate.ApiBase;
        return wu.Length > 0 && !string.Equals(wu, backends.Packages.ApiBase, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The <c>AlbetroPmCapabilities</c> value a LAN answer carries: the capabilities in force, with the
    /// <c>backup-*</c> ones only on the backup surface (<paramref name="backupRoute"/>), where devices
    /// are authenticated.
    /// </summary>
    public static string LanCapabilitiesHeader(string? capabilities, bool backupRoute) =>
        Capabilities.PmCapabilities.Format(Capabilities.PmCapabilities.Parse(capabilities)
            .Where(c => backupRoute || !c.StartsWith("backup-", StringComparison.Ordinal)));
}
