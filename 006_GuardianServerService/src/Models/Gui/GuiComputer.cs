namespace Guardian.Server.Service.Models.Gui;

/// <summary>One row on the Computers list. <see cref="Role"/> is server or client;
/// <see cref="Status"/> is one of ok / warn / threats / stale.</summary>
public class GuiComputer
{
    /// <summary>
    /// Strings default to empty rather than null, so a row with no snapshot still serializes every
    /// text field.
    /// </summary>
    public string Id { get; set; } = "";
    public string Hostname { get; set; } = "";
    /// <summary>One of <see cref="GuiComputerRole"/> values.</summary>
    public string Role { get; set; } = "";
    public string Os { get; set; } = "";
    /// <summary>Engine version. Empty when there's no snapshot yet.</summary>
    public string Engine { get; set; } = "";
    /// <summary>One of "ok" | "warn" | "threats" | "stale".</summary>
    public string Status { get; set; } = "";
    /// <summary>Short human reason shown next to the status pill.</summary>
    public string Why { get; set; } = "";
    /// <summary>
    /// Count over a 30-day window, as the name says; zero when there were no detections.
    /// </summary>
    public int Detections30d { get; set; }
    /// <summary>
    /// Null when the computer has never been seen.
    /// </summary>
    public DateTime? LastSeenUtc { get; set; }
    /// <summary>Agent build. Empty when unknown.</summary>
    public string GuardianVersion { get; set; } = "";
    /// <summary>False when the computer is excluded from RMM actions.</summary>
    public bool RmmEnabled { get; set; } = true;

    /// <summary>Outcome of the last AV scan, if any has been recorded.</summary>
    public Guardian.EfCore.Models.ClientInfo.ComputerLastScanFact? LastScan { get; set; }

    /// <summary>Outcome of the last definition/engine update, if any has been recorded.</summary>
    public Guardian.EfCore.Models.ClientInfo.ComputerLastUpdateFact? LastUpdate { get; set; }
}

/// <summary>Discriminator for "which card layout to render on the frontend".</summary>
public static class GuiComputerRole
{
    /// <summary>
    /// These are the only two values GuiComputerRole.Of returns.
    /// </summary>
    public const string Server = "server";
    public const string Client = "client";

    /// <summary>Server when the hostname is this computer, client otherwise.</summary>
    public static string Of(string hostname)
        => Guardian.Core.Helpers.NetworkHelper.IsThisComputer(hostname) ? Server : Client;
}

/// <summary>Computer actions the viewer can request.</summary>
public static class GuiComputerAction
{
    /// <summary>
    /// Parse accepts only these wire values, so a new action must also be added to its switch.
    /// </summary>
    public const string Update = "update";
    public const string Scan = "scan";
    public const string CollectLogs = "collect-logs";

    /// <summary>Validates a viewer-supplied action; null when unknown.</summary>
    public static string? Parse(string? action)
        => action?.Trim().ToLowerInvariant() switch
        {
            Update => Update,
            Scan => Scan,
            CollectLogs => CollectLogs,
            _ => null
        };
}

/// <summary>
/// Read-only inventory facts about a computer, shaped for the GUI,
/// with users and addresses as typed lists.
/// </summary>
public class GuiComputerFacts
{
    public DateTime? CollectedAtUtc { get; set; }

    public string? Hostname { get; set; }
    public string? DomainType { get; set; }
    public string? DomainName { get; set; }
    /// <summary>
    /// Collections default to empty lists, so an empty inventory serializes as [] instead of null.
    /// </summary>
    public List<string> SignedInUsers { get; set; } = [];
    public string? ServiceAccount { get; set; }
    public List<string> Ipv4 { get; set; } = [];
    public List<string> Ipv6 { get; set; } = [];
    public List<string> Macs { get; set; } = [];

    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? CpuModel { get; set; }
    /// <summary>
    /// Hardware and OS facts are nullable because any of them may be missing from the collected
    /// inventory.
    /// </summary>
    public int? LogicalCores { get; set; }
    public int? BaseClockMhz { get; set; }
    public long? MemTotalBytes { get; set; }
    public long? MemFreeBytes { get; set; }
    public List<Guardian.EfCore.Models.ClientInfo.ComputerDiskFact> Disks { get; set; } = [];

    public string? OsCaption { get; set; }
    public string? OsVersion { get; set; }
    public string? OsBuild { get; set; }
    public DateTime? LastBootUtc { get; set; }
    public string? TimeZone { get; set; }

    public string? DotnetRuntime { get; set; }

    public List<Guardian.EfCore.Models.ClientInfo.ComputerAvProductFact> AvProducts { get; set; } = [];
    public List<Guardian.EfCore.Models.ClientInfo.ComputerFirewallProductFact> FirewallProducts { get; set; } = [];
    public Guardian.EfCore.Models.ClientInfo.WindowsFirewallFact? WindowsFirewall { get; set; }

    public string GuardianVersion { get; set; } = "";
    public DateTime? FirstSeenUtc { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    /// <summary>
    /// Unlike GuiComputer.RmmEnabled, which defaults to true, this stays null when the setting is
    /// unknown.
    /// </summary>
    public bool? RmmEnabled { get; set; }

    /// <summary>Outcome of the last AV scan, if any. Shaped for the viewer.</summary>
    public Guardian.EfCore.Models.ClientInfo.ComputerLastScanFact? LastScan { get; set; }

    /// <summary>Outcome of the last definition/engine update, if any. Shaped for the viewer.</summary>
    public Guardian.EfCore.Models.ClientInfo.ComputerLastUpdateFact? LastUpdate { get; set; }
}
