/*
 * Holds a snapshot of facts about one computer as a plain object graph: host and domain identity,
 * network addresses, hardware, operating system, security products, and the last scan and update.
 * ComputerFacts is the root, and the small classes below hang off it either as lists or as single
 * nested objects. Every property is nullable and has no default, so a new instance is null
 * throughout and callers must check each value before use.
 */
namespace Guardian.EfCore.Models.ClientInfo;

public class ComputerFacts
{
    public DateTime? CollectedAtUtc { get; set; }

    // Host / domain
    public string? Hostname { get; set; }
    public string? DomainType { get; set; }
    public string? DomainName { get; set; }
    public List<string>? SignedInUsers { get; set; }
    public string? ServiceAccount { get; set; }

    // Network
    public List<string>? Ipv4 { get; set; }
    public List<string>? Ipv6 { get; set; }
    public List<string>? Macs { get; set; }

    // Hardware
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? CpuModel { get; set; }
    public int? LogicalCores { get; set; }
    public int? BaseClockMhz { get; set; }
    public long? MemTotalBytes { get; set; }
    public long? MemFreeBytes { get; set; }
    public List<ComputerDiskFact>? Disks { get; set; }

    // OS / uptime
    public string? OsCaption { get; set; }
    public string? OsVersion { get; set; }
    public string? OsBuild { get; set; }
    public DateTime? LastBootUtc { get; set; }
    public string? TimeZone { get; set; }
    public string? DotnetRuntime { get; set; }

    // Security
    public List<ComputerAvProductFact>? AvProducts { get; set; }
    public List<ComputerFirewallProductFact>? FirewallProducts { get; set; }
    public WindowsFirewallFact? WindowsFirewall { get; set; }

    // Guardian
    public string? GuardianVersion { get; set; }
    public ComputerLastScanFact? LastScan { get; set; }
    public ComputerLastUpdateFact? LastUpdate { get; set; }

    /// <summary>
    /// MemberwiseClone copies only the top-level fields, so the copy shares its lists and nested
    /// fact objects with the original. Adding a disk to the copy's Disks list also changes the
    /// original, while assigning a new list to the copy does not.
    /// </summary>
    public ComputerFacts ShallowCopy() => (ComputerFacts)MemberwiseClone();
}

public class ComputerDiskFact
{
    public string? Volume { get; set; }
    public string? Media { get; set; }
    public long? SizeBytes { get; set; }
    public long? FreeBytes { get; set; }
}

public class ComputerAvProductFact
{
    public string? Name { get; set; }
    public string? State { get; set; }
    public bool? UpToDate { get; set; }
}

public class ComputerFirewallProductFact
{
    public string? Name { get; set; }
    public string? State { get; set; }
}

public class WindowsFirewallFact
{
    public bool? Domain { get; set; }
    public bool? Private { get; set; }
    public bool? Public { get; set; }
}

public class ComputerLastScanFact
{
    public string? Targets { get; set; }
    public long? Scanned { get; set; }
    public long? Infected { get; set; }
    public long? Cleaned { get; set; }
    public string? Status { get; set; }
    public DateTime? Start { get; set; }
    public DateTime? End { get; set; }
}

public class ComputerLastUpdateFact
{
    public DateTime? LastUpdateUtc { get; set; }
    public string? Status { get; set; }
    public DateTime? LastSuccessfulUpdateUtc { get; set; }
}
