using Patch.Management.Core.Enums;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Core.Helpers.Os;

/// <summary>The kind of Windows this client runs, and whether a package list applies to it.</summary>
public static class OsHelper
{
    private const string ProductOptionsKey = @"SYSTEM\CurrentControlSet\Control\ProductOptions";

    /// <summary>The registry the product type is read from: Windows' own unless the start sets its stand-in.</summary>
    public static IRegistryHelper Registry { get; set; } = new RegistryHelper();

    /// <summary>
    /// From the product type Windows records: "WinNT" is a workstation; "ServerNT" and "LanmanNT"
    /// (a domain controller) are servers.
    /// </summary>
    public static OsType GetOsType()
    {
        var productType = Registry.GetString(ProductOptionsKey, "ProductType")
            ?? throw new InvalidOperationException($@"HKLM\{ProductOptionsKey}\ProductType cannot be read");
        return string.Equals(productType, "WinNT", StringComparison.OrdinalIgnoreCase) ? OsType.OsClient : OsType.OsServer;
    }

    /// <summary>Whether the list's Windows kinds include this client's, with the reason for the log.</summary>
    public static Tuple<bool, string> IsClientAllowedForPackage(Host? clients, PackagePurpose purpose)
    {
        var purposeText = purpose.ToString().ToUpper();
        if (clients is null)
            return Tuple.Create(false, $"The package names no clients for {purposeText}; this client is not eligible.");

        var os = GetOsType();
        var allowed = os == OsType.OsServer ? clients.server : clients.client;
        var kind = os == OsType.OsServer ? "Windows Server" : "workstation Windows";
        return Tuple.Create(allowed, allowed
            ? $"This client ({kind}) is eligible for {purposeText}."
            : $"The package's {purposeText} list does not apply to {kind}; this client is not eligible.");
    }
}
