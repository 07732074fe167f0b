using System.Net;
using System.Net.Sockets;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Core.Helpers.Endpoint;

/// <summary>How saving the PM server address ended.</summary>
public enum ServerPinResult
{
    Saved,
    /// <summary>The text is not an IP address.</summary>
    InvalidAddress,
    /// <summary>The value could not be written (a user without write access to HKLM gets this).</summary>
    AccessDenied,
    /// <summary>The user declined the elevation prompt.</summary>
    Declined
}

/// <summary>
/// The PM server address an operator pins (the client's network IP): the value <see cref="ValueName"/>
/// of the PM configuration key. An empty address removes the pin, so the client discovers its server.
/// </summary>
public static class ServerPin
{
    public const string ValueName = "NetworkIp";

    /// <summary>Writes <paramref name="address"/> as the pin under HKLM\<paramref name="key"/>.</summary>
    public static ServerPinResult Write(IRegistryHelper registry, string key, string? address)
    {
        if (registry is null) throw new ArgumentNullException(nameof(registry));
        var normal = Normalize(address);
        if (normal is null) return ServerPinResult.InvalidAddress;
        return registry.SetRegistryValue(key + "\\" + ValueName, normal)
            ? ServerPinResult.Saved
            : ServerPinResult.AccessDenied;
    }

    /// <summary>
    /// The address as it is stored: an IPv4 address in its four-part form or an IPv6 address; empty
    /// for a blank text (no pin); null when the text is neither.
    /// </summary>
    public static string? Normalize(string? address)
    {
        var text = (address ?? string.Empty).Trim();
        if (text.Length == 0) return string.Empty;
        if (!IPAddress.TryParse(text, out var ip)) return null;
        // IPAddress also reads "10.1" or "167772161" as IPv4; only the dotted four-part form is taken.
        if (ip.AddressFamily == AddressFamily.InterNetwork && text.Split('.').Length != 4) return null;
        return ip.ToString();
    }
}

/// <summary>
/// The tray's elevated save: when the plain write is refused, the tray starts itself elevated with
/// <see cref="Switch"/> and the address; that copy writes the pin and exits with the result.
/// </summary>
public static class ServerPinElevatedSave
{
    public const string Switch = "--save-server-address";

    public const int ExitSaved = 0;
    public const int ExitInvalidAddress = 2;
    public const int ExitAccessDenied = 3;

    public static bool Requested(string[]? args) =>
        args is { Length: > 0 } && string.Equals(args[0], Switch, StringComparison.OrdinalIgnoreCase);

    /// <summary>The command line of the elevated copy, or null for an address that is not one.</summary>
    public static string? Arguments(string? address)
    {
        var normal = ServerPin.Normalize(address);
        if (normal is null) return null;
        // The normal form holds only digits, hex letters, dots and colons, so quotes are enough.
        return Switch + " \"" + normal + "\"";
    }

    /// <summary>
    /// Writes the address named after <see cref="Switch"/> and returns the exit code; with no address
    /// named nothing is written (an empty one, as <see cref="Arguments"/> gives it, removes the pin).
    /// </summary>
    public static int Run(string[] args, IRegistryHelper registry, string key)
    {
        if (args is not { Length: > 1 }) return ExitInvalidAddress;
        return ServerPin.Write(registry, key, args[1]) switch
        {
            ServerPinResult.Saved => ExitSaved,
            ServerPinResult.InvalidAddress => ExitInvalidAddress,
            _ => ExitAccessDenied
        };
    }

    public static ServerPinResult FromExitCode(int exitCode) => exitCode switch
    {
        ExitSaved => ServerPinResult.Saved,
        ExitInvalidAddress => ServerPinResult.InvalidAddress,
        _ => ServerPinResult.AccessDenied
    };
}
