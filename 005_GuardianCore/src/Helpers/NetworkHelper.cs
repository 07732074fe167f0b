using System.Net;
using System.Net.NetworkInformation;

namespace Guardian.Core.Helpers;

/// <summary>MAC addresses of this computer and the test whether a hostname names it.</summary>
public static class NetworkHelper
{
    /// <summary>
    /// The MAC addresses of the Ethernet and wireless adapters, as twelve bare hex digits;
    /// loopback, tunnel and other virtual adapters carry none.
    /// </summary>
    public static List<string> GetPhysicalMacAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .Where(mac => mac.Length == 12 && mac != "000000000000")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each MAC as six colon-separated upper-case octets ("AABBCCDDEEFF" becomes
    /// "AA:BB:CC:DD:EE:FF"), in order and without duplicates. A value that is not six octets is
    /// kept trimmed as given; blanks are dropped and null gives an empty list.
    /// </summary>
    public static List<string> FormatMacs(IEnumerable<string>? macs)
    {
        if (macs == null) return new List<string>();
        return macs.Where(mac => !string.IsNullOrWhiteSpace(mac))
            .Select(FormatMac)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string FormatMac(string mac)
    {
        var hex = new string(mac.Where(Uri.IsHexDigit).ToArray());
        if (hex.Length != 12) return mac.Trim();
        hex = hex.ToUpperInvariant();
        return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
    }

    /// <summary>
    /// Whether <paramref name="hostname"/> names this computer: its first label matches the
    /// machine or DNS host name, ignoring case ("PC1" and "pc1.corp.local" both name PC1).
    /// </summary>
    public static bool IsThisComputer(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname)) return false;
        var name = FirstLabel(hostname);
        return string.Equals(name, FirstLabel(Environment.MachineName), StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, FirstLabel(Dns.GetHostName()), StringComparison.OrdinalIgnoreCase);
    }

    private static string FirstLabel(string name)
    {
        var trimmed = name.Trim();
        var dot = trimmed.IndexOf('.');
        return dot > 0 ? trimmed[..dot] : trimmed;
    }
}
