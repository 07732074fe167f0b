using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// The additive update lists of an inventory: CBS package rows, the .NET runtime, Defender and the
/// active antivirus, MSRT, firmware and the feature-update pin. A list that could not be read says
/// <c>failed</c> in its State rather than being absent.
/// </summary>
public sealed class WuUpdateLists
{
    /// <summary>Layout version of the lists.</summary>
    [JsonPropertyName("v")] public int V { get; set; }
    /// <summary>Null when the CBS packages could not be walked.</summary>
    [JsonPropertyName("cbs")] public List<WuListCbsPackage>? Cbs { get; set; }
    /// <summary>Superseded packages are counted per kind, not listed.</summary>
    [JsonPropertyName("cbs_superseded")] public Dictionary<string, int>? CbsSuperseded { get; set; }
    /// <summary>How many CBS rows the limits left out.</summary>
    [JsonPropertyName("cbs_omitted")] public int? CbsOmitted { get; set; }
    [JsonPropertyName("netfx")] public WuListNetFx? NetFx { get; set; }
    [JsonPropertyName("defender")] public WuDefenderInfo? Defender { get; set; }
    [JsonPropertyName("active_av")] public WuActiveAv? ActiveAv { get; set; }
    [JsonPropertyName("msrt")] public WuMsrtInfo? Msrt { get; set; }
    [JsonPropertyName("firmware")] public WuFirmwareInfo? Firmware { get; set; }
    [JsonPropertyName("feature")] public WuFeatureInfo? Feature { get; set; }
    [JsonPropertyName("wu_offer")] public WuOfferInfo? WuOffer { get; set; }
    /// <summary>SHA-256 (lowercase hex) of the lists as sent, without this member.</summary>
    [JsonPropertyName("hash")] public string? Hash { get; set; }

    /// <summary>
    /// The hash of everything the lists carry except <see cref="Hash"/> itself, over the JSON they
    /// are sent as: the same lists in the same order give the same hash.
    /// </summary>
    public static string ComputeHash(WuUpdateLists lists)
    {
        ArgumentNullException.ThrowIfNull(lists);
        var node = JsonSerializer.SerializeToNode(lists)!.AsObject();
        node.Remove("hash");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(node.ToJsonString())));
    }
}

/// <summary>One CBS package row: its kind token, KB, version, raw state and install time.</summary>
public sealed class WuListCbsPackage
{
    [JsonPropertyName("pkg")] public string Pkg { get; set; } = string.Empty;
    [JsonPropertyName("kb")] public string? Kb { get; set; }
    [JsonPropertyName("ver")] public string? Ver { get; set; }
    [JsonPropertyName("state")] public int State { get; set; }
    [JsonPropertyName("installed_at")] public DateTimeOffset? InstalledAt { get; set; }
}

public sealed class WuListNetFx
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
    [JsonPropertyName("clr_file_version")] public string? ClrFileVersion { get; set; }
}

public sealed class WuDefenderInfo
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
    /// <summary>normal, edr_block, sxs_passive, passive, disabled or unknown.</summary>
    [JsonPropertyName("running_mode")] public string? RunningMode { get; set; }
    [JsonPropertyName("antivirus_enabled")] public bool? AntivirusEnabled { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("engine")] public string? Engine { get; set; }
    [JsonPropertyName("sig_version")] public string? SigVersion { get; set; }
    [JsonPropertyName("sig_updated_at")] public DateTimeOffset? SigUpdatedAt { get; set; }
}

public sealed class WuActiveAv
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
    /// <summary>A vendor token (defender, eset, trellix, other, none, unknown).</summary>
    [JsonPropertyName("vendor")] public string Vendor { get; set; } = string.Empty;
    /// <summary>What decided the vendor: security_center, vendor_probe or defender_mode.</summary>
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("product")] public string? Product { get; set; }
    [JsonPropertyName("products")] public List<string>? Products { get; set; }
    [JsonPropertyName("defender_active")] public bool DefenderActive { get; set; }
}

public sealed class WuMsrtInfo
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
    [JsonPropertyName("file_version")] public string? FileVersion { get; set; }
    [JsonPropertyName("last_run_id")] public string? LastRunId { get; set; }
    [JsonPropertyName("wu_offer_off")] public bool? WuOfferOff { get; set; }
}

public sealed class WuFirmwareInfo
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
    [JsonPropertyName("bios")] public WuBiosInfo? Bios { get; set; }
    [JsonPropertyName("esrt")] public List<WuEsrtEntry>? Esrt { get; set; }
}

public sealed class WuBiosInfo
{
    [JsonPropertyName("vendor")] public string? Vendor { get; set; }
    [JsonPropertyName("version")] public string? Version { get; set; }
    /// <summary>"yyyy-MM-dd".</summary>
    [JsonPropertyName("date")] public string? Date { get; set; }
    [JsonPropertyName("manufacturer")] public string? Manufacturer { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
}

/// <summary>One EFI system resource table entry; the DWORDs as unsigned values.</summary>
public sealed class WuEsrtEntry
{
    [JsonPropertyName("class")] public string Class { get; set; } = string.Empty;
    [JsonPropertyName("type")] public long? Type { get; set; }
    [JsonPropertyName("ver")] public long? Ver { get; set; }
    [JsonPropertyName("lowest")] public long? Lowest { get; set; }
    [JsonPropertyName("last_attempt_ver")] public long? LastAttemptVer { get; set; }
    [JsonPropertyName("last_attempt_status")] public long? LastAttemptStatus { get; set; }
}

/// <summary>The feature-update pin of the Windows Update policy.</summary>
public sealed class WuFeatureInfo
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
    [JsonPropertyName("target_release")] public string? TargetRelease { get; set; }
    [JsonPropertyName("target_product")] public string? TargetProduct { get; set; }
    [JsonPropertyName("defer_days")] public int? DeferDays { get; set; }
}

public sealed class WuOfferInfo
{
    [JsonPropertyName("state")] public string State { get; set; } = string.Empty;
}
