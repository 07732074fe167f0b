using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Client.Processors;

/// <summary>
/// The Guardian server address and product this endpoint was set up with, as values of the PM
/// configuration key (<see cref="RegistryServerEndpointStore.ConfigKey"/>) beside the server pin.
/// </summary>
public sealed class RegistryGuardianEndpoint(IRegistryHelper registry) : IGuardianServerAddress, IGuardianProduct
{
    public const string AddressValue = "GuardianServerIp";
    public const string ProductValue = "GuardianProduct";

    public string? Read() => Value(AddressValue);

    public string? Code => Value(ProductValue);

    private string? Value(string name) =>
        registry.GetString(RegistryServerEndpointStore.ConfigKey, name)?.Trim() is { Length: > 0 } value ? value : null;
}
