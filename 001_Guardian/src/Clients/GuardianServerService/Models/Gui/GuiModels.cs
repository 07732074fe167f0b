/*
 * Defines data contracts for a GUI view of protection state. GuiSnapshot aggregates overall
 * status, protection, engine, activation, license, computer and detection counts, components and
 * modules. GuiComputer and GuiComputerFacts describe single machines with their last scan and last
 * update, while GuiDetection with GuiDetectionAck records detections and their acknowledgement.
 * Version, id, build and date-like strings carry FlexibleStringConverter from Guardian.Helpers, so
 * System.Text.Json reads them through that converter instead of its default string handling. The
 * types are sealed and hold no behaviour apart from one computed total.
 */
using System.Text.Json.Serialization;
using Guardian.Helpers;

namespace Guardian.Clients.GuardianServerService.Models.Gui;

/// <summary>
/// One acknowledgement record; LogCount and MatchedCount are plain ints that stay 0 when the
/// payload omits them.
/// </summary>
public sealed class GuiAcknowledgement
{
    public string? AckId
    {
        get; set;
    }

    /// <summary>
    /// CreatedAtUtc is a non-nullable DateTime, so a missing value leaves DateTime.MinValue rather
    /// than null.
    /// </summary>
    public DateTime CreatedAtUtc
    {
        get; set;
    }

    public string? Actor
    {
        get; set;
    }

    public string? Source
    {
        get; set;
    }

    public string Comment { get; set; }
    public string? Reason
    {
        get; set;
    }

    public int LogCount { get; set; }
    public int MatchedCount { get; set; }
}

/// <summary>
/// One computer row for GUI lists; unlike GuiComputerFacts it carries status, reason and a
/// detection count.
/// </summary>
public sealed class GuiComputer
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Id
    {
        get; set;
    }

    public string? Hostname
    {
        get; set;
    }

    public string Role { get; set; }
    public string? Os
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Engine
    {
        get; set;
    }

    public string Status { get; set; }
    public string Why { get; set; }
    /// <summary>
    /// A plain int, so an absent value reads as 0 rather than unknown.
    /// </summary>
    public int Detections30d { get; set; }
    /// <summary>
    /// Nullable, so an unreported time stays null instead of falling back to a default date.
    /// </summary>
    public DateTime? LastSeenUtc
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? GuardianVersion
    {
        get; set;
    }

    /// <summary>
    /// A plain bool here, while GuiComputerFacts uses bool?, so this row cannot express an unknown
    /// RMM state.
    /// </summary>
    public bool RmmEnabled { get; set; }
    public GuiLastScan? LastScan
    {
        get; set;
    }

    public GuiLastUpdate? LastUpdate
    {
        get; set;
    }
}

/// <summary>
/// Each counter is long?, so any one may be absent; null stays distinct from a scan that reported
/// 0.
/// </summary>
public sealed class GuiLastScan
{
    public string? Targets
    {
        get; set;
    }

    public long? Scanned
    {
        get; set;
    }

    public long? Infected
    {
        get; set;
    }

    public long? Cleaned
    {
        get; set;
    }

    public string? Status
    {
        get; set;
    }

    public DateTime? Start
    {
        get; set;
    }

    public DateTime? End
    {
        get; set;
    }
}

/// <summary>
/// LastUpdateUtc and LastSuccessfulUpdateUtc are kept apart, so a newer failed attempt can sit
/// after an older success.
/// </summary>
public sealed class GuiLastUpdate
{
    public string? Status
    {
        get; set;
    }

    public DateTime? LastUpdateUtc
    {
        get; set;
    }

    public DateTime? LastSuccessfulUpdateUtc
    {
        get; set;
    }
}

/// <summary>
/// Read-only inventory facts for one computer.
/// </summary>
public sealed class GuiComputerFacts
{
    public DateTime? CollectedAtUtc
    {
        get; set;
    }

    public string? Hostname
    {
        get; set;
    }

    public string? DomainType
    {
        get; set;
    }

    public string? DomainName
    {
        get; set;
    }

    /// <summary>
    /// None of the list members here has an initializer, so a payload without the key leaves them
    /// null rather than empty, unlike GuiSnapshot's lists.
    /// </summary>
    public List<string> SignedInUsers { get; set; }
    public string? ServiceAccount
    {
        get; set;
    }

    public List<string> Ipv4 { get; set; }
    public List<string> Ipv6 { get; set; }
    public List<string> Macs { get; set; }
    public string? Manufacturer
    {
        get; set;
    }

    public string? Model
    {
        get; set;
    }

    public string? CpuModel
    {
        get; set;
    }

    public int? LogicalCores
    {
        get; set;
    }

    public int? BaseClockMhz
    {
        get; set;
    }

    /// <summary>
    /// Both are long?, so sizes above the int range fit and either value may be missing.
    /// </summary>
    public long? MemTotalBytes
    {
        get; set;
    }

    public long? MemFreeBytes
    {
        get; set;
    }

    public List<GuiDisk> Disks { get; set; }
    public string? OsCaption
    {
        get; set;
    }

    /// <summary>
    /// OsVersion and OsBuild pass through FlexibleStringConverter, so the payload may send them in
    /// any form that converter accepts.
    /// </summary>
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? OsVersion
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? OsBuild
    {
        get; set;
    }

    public DateTime? LastBootUtc
    {
        get; set;
    }

    public string? TimeZone
    {
        get; set;
    }

    public string? DotnetRuntime
    {
        get; set;
    }

    public List<GuiAvProduct> AvProducts { get; set; }
    public List<GuiFirewallProduct> FirewallProducts { get; set; }
    /// <summary>
    /// Holds one bool? per firewall profile; null leaves that profile's state unknown.
    /// </summary>
    public GuiWindowsFirewall? WindowsFirewall
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? GuardianVersion
    {
        get; set;
    }

    public DateTime? FirstSeenUtc
    {
        get; set;
    }

    public DateTime? LastSeenUtc
    {
        get; set;
    }

    public bool? RmmEnabled
    {
        get; set;
    }

    public GuiLastScan? LastScan
    {
        get; set;
    }

    public GuiLastUpdate? LastUpdate
    {
        get; set;
    }
}

/// <summary>
/// SizeBytes and FreeBytes are separate nullable longs with no link enforced here, so either may be
/// null on its own.
/// </summary>
public sealed class GuiDisk
{
    public string? Volume
    {
        get; set;
    }

    public string? Media
    {
        get; set;
    }

    public long? SizeBytes
    {
        get; set;
    }

    public long? FreeBytes
    {
        get; set;
    }
}

public sealed class GuiAvProduct
{
    public string? Name
    {
        get; set;
    }

    public string? State
    {
        get; set;
    }

    public bool? UpToDate
    {
        get; set;
    }
}

public sealed class GuiFirewallProduct
{
    public string? Name
    {
        get; set;
    }

    public string? State
    {
        get; set;
    }
}

public sealed class GuiWindowsFirewall
{
    public bool? Domain
    {
        get; set;
    }

    public bool? Private
    {
        get; set;
    }

    public bool? Public
    {
        get; set;
    }
}

/// <summary>
/// Acknowledged is a plain bool while Ack is nullable, so the details may be absent whatever the
/// flag says.
/// </summary>
public sealed class GuiDetection
{
    public DateTime TimeUtc
    {
        get; set;
    }

    public string? Computer
    {
        get; set;
    }

    public string? Kind
    {
        get; set;
    }

    public string? Name
    {
        get; set;
    }

    public string? ObjectUri
    {
        get; set;
    }

    public string? FoundBy
    {
        get; set;
    }

    public string? Action
    {
        get; set;
    }

    public bool? Handled
    {
        get; set;
    }

    public bool Acknowledged { get; set; }
    public GuiDetectionAck? Ack
    {
        get; set;
    }
}

/// <summary>
/// Reduced acknowledgement attached to one detection: time, actor, source and comment only.
/// </summary>
public sealed class GuiDetectionAck
{
    public DateTime CreatedAtUtc
    {
        get; set;
    }

    public string? Actor
    {
        get; set;
    }

    public string? Source
    {
        get; set;
    }

    public string Comment { get; set; }
}

/// <summary>
/// Pairs an Allowed flag with optional Error text.
/// </summary>
public sealed class GuiRmmDiagnostics
{
    public bool Allowed
    {
        get; set;
    }

    public string? Error
    {
        get; set;
    }
}

/// <summary>
/// Components and Modules start as empty lists, so consumers can iterate them without a null check
/// when the payload omits them.
/// </summary>
public sealed class GuiSnapshot
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version
    {
        get; set;
    }

    /// <summary>
    /// Non-nullable, so a missing value reads as DateTime.MinValue.
    /// </summary>
    public DateTime GeneratedAt
    {
        get; set;
    }

    public string? Overall
    {
        get; set;
    }

    public GuiProtection? Protection
    {
        get; set;
    }

    public GuiEngine? Engine
    {
        get; set;
    }

    public GuiActivation? Activation
    {
        get; set;
    }

    public GuiLicense? License
    {
        get; set;
    }

    public GuiComputerCounts? Computers
    {
        get; set;
    }

    public GuiDetectionCounts? Detections30d
    {
        get; set;
    }

    public List<GuiComponent> Components { get; set; } = [];
    public List<GuiModule> Modules { get; set; } = [];
    public string? UpdateMethod
    {
        get; set;
    }

    public bool? UpdateMethodFromPortal
    {
        get; set;
    }

    public DateTime? LastUpdateUtc
    {
        get; set;
    }

    public DateTime? NextUpdateUtc
    {
        get; set;
    }

    /// <summary>
    /// A plain int that stays 0 when the payload omits it.
    /// </summary>
    public int UnknownDevices
    {
        get; set;
    }
}

public sealed class GuiProtection
{
    public string? Status
    {
        get; set;
    }

    public string Description { get; set; }
    public List<GuiProtectionStatus> Statuses { get; set; } = [];
}

public sealed class GuiProtectionStatus
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Id
    {
        get; set;
    }

    public string Status { get; set; }
    public string Description { get; set; }
}

public sealed class GuiEngine
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Installed
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? InstalledDate
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Latest
    {
        get; set;
    }

    /// <summary>
    /// AgeDays is an int? number, while the installed and latest values are strings read through
    /// the converter.
    /// </summary>
    public int? AgeDays
    {
        get; set;
    }
}

public sealed class GuiActivation
{
    public bool? Activated
    {
        get; set;
    }

    public string Text { get; set; }
}

public sealed class GuiLicense
{
    public string? Tier
    {
        get; set;
    }

    /// <summary>
    /// Kept as a string through the converter, not parsed as a date here.
    /// </summary>
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? ValidUntil
    {
        get; set;
    }
}

public sealed class GuiComponent
{
    public string Name { get; set; }
    /// <summary>
    /// Installed is bool? but Running is a plain bool, so only installation can be reported as
    /// unknown.
    /// </summary>
    public bool? Installed
    {
        get; set;
    }

    public bool Running
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version
    {
        get; set;
    }
}

public sealed class GuiModule
{
    public string Name { get; set; }
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version
    {
        get; set;
    }

    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Date
    {
        get; set;
    }
}

public sealed class GuiComputerCounts
{
    public int Total
    {
        get; set;
    }

    public int Protected
    {
        get; set;
    }
}

public sealed class GuiDetectionCounts
{
    public int Total
    {
        get; set;
    }

    public int Threats
    {
        get; set;
    }

    public int Web
    {
        get; set;
    }

    public int Device
    {
        get; set;
    }

    public int Other
    {
        get; set;
    }

    /// <summary>
    /// The only nullable counter, so a missing value stays distinct from zero unacknowledged
    /// detections.
    /// </summary>
    public int? Unacknowledged
    {
        get; set;
    }

    /// <summary>
    /// Adds Other to Total without adding Threats, Web or Device; Total 10 and Other 3 give All 13.
    /// It has no setter, so System.Text.Json writes it but ignores it when reading.
    /// </summary>
    public int All => Total + Other;
}

/// <summary>
/// Carries only a version string, read through the same converter as the snapshot version.
/// </summary>
public sealed class GuiSnapshotEvent
{
    [JsonConverter(typeof(FlexibleStringConverter))]
    public string? Version
    {
        get; set;
    }
}
