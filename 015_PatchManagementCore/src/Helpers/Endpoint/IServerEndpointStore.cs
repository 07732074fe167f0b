using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Core.Helpers.Endpoint;

/// <summary>
/// Where the client keeps its PM server: the address an operator pinned (network IP), and the one
/// discovery found last (server IP).
/// </summary>
public interface IServerEndpointStore
{
    /// <summary>The pinned address; empty when none is pinned.</summary>
    string GetNetworkIp();

    /// <summary>The last discovered address; empty when there is none.</summary>
    string GetServerIp();

    void SetServerIp(string serverIp);

    /// <summary>Forgets the discovered address, so the next resolution discovers again.</summary>
    void ClearServerIp();
}

/// <summary>
/// The two addresses as values of the PM configuration key (<see cref="ConfigKey"/> under HKLM): the
/// pin <see cref="ServerPin.ValueName"/>, which the tray writes, and <see cref="ServerIpValue"/>.
/// </summary>
public sealed class RegistryServerEndpointStore : IServerEndpointStore
{
    public const string ConfigKey = @"SOFTWARE\Albetro\PatchManagement\Config";
    public const string ServerIpValue = "ServerIp";

    private readonly IRegistryHelper _registry;

    public RegistryServerEndpointStore(IRegistryHelper registry) =>
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));

    public string GetNetworkIp() => (_registry.GetString(ConfigKey, ServerPin.ValueName) ?? string.Empty).Trim();

    public string GetServerIp() => (_registry.GetString(ConfigKey, ServerIpValue) ?? string.Empty).Trim();

    // The discovered address is a cache: when it cannot be written, the next resolution discovers again.
    public void SetServerIp(string serverIp) =>
        _registry.SetRegistryValue(ConfigKey + "\\" + ServerIpValue, serverIp ?? string.Empty);

    public void ClearServerIp() => SetServerIp(string.Empty);
}
