using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The host's own restart limits, set by its administrator under the client's configuration key
/// (<c>WindowsUpdate\NeverReboot</c> 1 forbids every restart by the agent; <c>WindowsUpdate\MaxRebootsPer24h</c>,
/// <see cref="DefaultMaxRebootsPer24h"/> when unset). Read on every call.
/// </summary>
public sealed class RegistryWuLocalFloor(IRegistryHelper registry) : IWuLocalFloorSource
{
    public const string Key = @"SOFTWARE\Albetro\PatchManagement\Config\WindowsUpdate";
    public const int DefaultMaxRebootsPer24h = 2;

    public WuLocalFloor Read() => new()
    {
        NeverReboot = registry.GetDword(Key, "NeverReboot") == 1,
        MaxRebootsPer24h = Math.Max(0, registry.GetDword(Key, "MaxRebootsPer24h") ?? DefaultMaxRebootsPer24h),
    };
}
