using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Assembles the additive State lists: the CBS package rows, the .NET runtime version,
/// Defender and active antivirus status, the MSRT state, firmware/boot inventory, and the
/// feature-update policy pin. Every source is read independently: a fault degrades
/// exactly that List and none other, and a List that cannot be read is reported
/// <c>failed</c>, never absent. Nothing here writes the registry. The probe is injected,
/// so a test drives the collector with a fixture.
/// </summary>
public sealed class WuUpdateListsCollector
{
    internal const string DefenderKey = @"SOFTWARE\Microsoft\Windows Defender";
    internal const string DefenderSignatureKey = @"SOFTWARE\Microsoft\Windows Defender\Signature Updates";
    internal const string DefenderServiceName = "WinDefend";
    internal const string AtpPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows Advanced Threat Protection";
    internal const string MrtKey = @"SOFTWARE\Microsoft\RemovalTools\MRT";
    internal const string MrtPolicyKey = @"SOFTWARE\Policies\Microsoft\MRT";
    internal const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
    internal const string EsrtKey = @"HARDWARE\UEFI\ESRT";

    internal const string StateOk = "ok";
    internal const string StateFailed = "failed";

    // CBS CurrentState decode: Staged, InstallPending, PartiallyInstalled and
    // UninstallPending are not-installed; Installed and Permanent are installed; any
    // other raw code drops the row.
    private const int CbsStaged = 64;
    private const int CbsSuperseded = 80;
    private const int CbsInstallPending = 96;
    private const int CbsPartiallyInstalled = 101;
    private const int CbsInstalled = 112;
    private const int CbsPermanent = 128;
    private const int CbsUninstallPending = 5;

    private static readonly System.Text.RegularExpressions.Regex VersionPattern =
        new(@"^[0-9]{1,10}(\.[0-9]{1,10}){1,3}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex KbPattern =
        new(@"^KB([0-9]{6,8})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The vendor catalog: built-in Defender first, then ESET and the McAfee/Trellix
    /// products, which are both reported under the <c>trellix</c> token.
    /// </summary>
    internal static readonly IReadOnlyList<AvVendor> KnownVendors =
    [
        new("defender", "Microsoft Defender Antivirus", ["Defender"], Array.Empty<string>()),
        new("eset", "ESET Security", ["ESET"], ["ekrn"]),
        new("trellix", "McAfee VirusScan Enterprise", ["VirusScan"], ["McShield"]),
        new("trellix", "Trellix Endpoint Security", ["Trellix", "McAfee"], ["mfeesp", "mfetp"]),
    ];

    private readonly IRegistryHelper _registry;
    private readonly IWuSystemProbe _probe;

    /// <summary>Creates a collector over the registry reader and the system probe.</summary>
    public WuUpdateListsCollector(IRegistryHelper registry, IWuSystemProbe probe)
    {
        _registry = registry;
        _probe = probe;
    }

    /// <summary>
    /// Reads every List and assembles one additive Part. The Cbs lists are dropped whole
    /// on a traversal fault; every other Member is reported <c>failed</c> when its read
    /// faults.
    /// </summary>
    public WuUpdateLists Collect(string installationType)
    {
        // V identifies the layout version of the assembled Part.
        var lists = new WuUpdateLists { V = 1 };
        try
        {
            ReadCbs(lists);
        }
        catch (Exception)
        {
            // ReadCbs assigns its lists only at the end. On a fault they may still be unset, and
            // setting them to null keeps a partial run from leaking through.
            lists.Cbs = null;
            lists.CbsSuperseded = null;
            lists.CbsOmitted = null;
        }

        lists.NetFx = Guard(ReadNetFx, () => new WuListNetFx { State = StateFailed });
        lists.Defender = Guard(ReadDefender, () => new WuDefenderInfo { State = StateFailed });
        // The captured local gives the lambda the already-guarded Defender value, which is never
        // null.
        var defender = lists.Defender;
        lists.ActiveAv = Guard(() => ResolveActiveAv(installationType, defender), () => new WuActiveAv { State = StateFailed, Vendor = "unknown" });
        lists.Msrt = Guard(ReadMsrt, () => new WuMsrtInfo { State = StateFailed });
        lists.Firmware = Guard(ReadFirmware, () => new WuFirmwareInfo { State = StateFailed });
        lists.Feature = Guard(ReadFeature, () => new WuFeatureInfo { State = StateFailed });
        // WuOffer is always reported "off", and nothing is read for it.
        lists.WuOffer = new WuOfferInfo { State = "off" };
        // Clamping runs before the final ordering and the hash, so the hash covers exactly the
        // lists that are sent.
        WuUpdateListsLimits.Clamp(lists);

        // Canonical order: package name, then KB, then version, then CurrentState, the
        // strings under StringComparer.Ordinal.
        lists.Cbs = lists.Cbs?
            .OrderBy(p => p.Pkg, StringComparer.Ordinal)
            .ThenBy(p => p.Kb, StringComparer.Ordinal)
            .ThenBy(p => p.Ver, StringComparer.Ordinal)
            .ThenBy(p => p.State)
            .ToList();

        // The hash is computed after the canonical reorder, so the same package set yields the
        // same hash whatever order the registry enumerated it in.
        lists.Hash = WuUpdateLists.ComputeHash(lists);
        return lists;
    }

    /// <summary>
    /// Guard catches every exception from read, but not from failed. The failed factories only
    /// build constant objects.
    /// </summary>
    private static T Guard<T>(Func<T> read, Func<T> failed)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            return failed();
        }
    }

    private void ReadCbs(WuUpdateLists lists)
    {
        var raw = new List<(WuListCbsPackage Row, int Rank)>();
        var supersededCounts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var name in _registry.GetSubKeyNames(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages"))
        {
            var drop = ClassifyCbs(name);
            if (drop is null)
            {
                continue;
            }

            var path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\Packages\" + name;
            // A superseded package is only counted, per package kind, and not listed.
            var currentState = _registry.GetDword(path, "CurrentState");
            if (currentState == CbsSuperseded)
            {
                // GetValueOrDefault returns 0 for a kind not yet seen, so the first superseded
                // package of a kind counts as 1.
                supersededCounts[drop.Value.Kind] = supersededCounts.GetValueOrDefault(drop.Value.Kind) + 1;
                continue;
            }

            // Not-installed and installed states are listed, not-installed ones with rank 0;
            // a missing or unrecognized CurrentState drops the row.
            var notInstalled = currentState is CbsUninstallPending or CbsStaged
                or CbsInstallPending or CbsPartiallyInstalled;
            // A missing CurrentState matches neither pattern, so the ! below only ever sees a
            // value.
            if (notInstalled || currentState is (CbsInstalled or CbsPermanent))
            {
                raw.Add((new WuListCbsPackage
                {
                    Pkg = drop.Value.Pkg,
                    Kb = drop.Value.Kb,
                    Ver = CbsVersion(name),
                    State = currentState!.Value,
                    InstalledAt = FileTime(_registry.GetDword(path, "InstallTimeHigh"), _registry.GetDword(path, "InstallTimeLow")),
                }, notInstalled ? 0 : drop.Value.Rank));
            }
        }

        // Collapse duplicates on the whole (pkg, kb, ver, CurrentState) key, then order by
        // rank, newest install first, then by name.
        var rows = raw
            .GroupBy(r => (r.Row.Pkg, r.Row.Kb, r.Row.Ver, r.Row.State))
            .Select(g => g.First())
            .OrderBy(r => r.Rank)
            .ThenByDescending(r => r.Row.InstalledAt ?? DateTimeOffset.MinValue)
            .ThenBy(r => r.Row.Pkg, StringComparer.Ordinal)
            .ThenBy(r => r.Row.Kb, StringComparer.Ordinal)
            .ThenBy(r => r.Row.Ver, StringComparer.Ordinal)
            .Select(r => r.Row)
            .ToList();

        lists.Cbs = rows;
        lists.CbsSuperseded = supersededCounts.Count == 0
            ? null
            : supersededCounts.ToDictionary(k => k.Key, k => k.Value);
    }

    /// <summary>
    /// Classifies one CBS package-key name into the closed catalog: <c>pkg</c> is one of
    /// <c>kb</c>/<c>rollupfix</c>/<c>servicingstack</c> or a .NET rollup token, and
    /// <c>kb</c> carries the parsed KB number. Internal for the named classification
    /// cases.
    /// </summary>
    internal static (string Pkg, string? Kb, string Kind, int Rank)? ClassifyCbs(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }

        var separator = name.IndexOf('~');
        var stem = separator >= 0 ? name[..separator] : name;
        if (!stem.StartsWith("Package_for_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var rest = stem["Package_for_".Length..];
        // RollupFix must match exactly, while ServicingStack and DotNetRollup are prefix matches.
        // For example, "RollupFixExtra" falls through to the KB test and is dropped.
        if (rest.Equals("RollupFix", StringComparison.OrdinalIgnoreCase))
        {
            return ("rollupfix", null, "rollupfix", 1);
        }

        if (rest.StartsWith("ServicingStack", StringComparison.OrdinalIgnoreCase))
        {
            return ("servicingstack", null, "servicingstack", 2);
        }

        if (rest.StartsWith("DotNetRollup", StringComparison.OrdinalIgnoreCase))
        {
            // The whole remainder becomes the token. "DotNetRollup_481" gives "dotnetrollup_481",
            // while a remainder containing any other character, or longer than 40, drops the row.
            var token = Token(rest);
            return token is null ? null : (token, null, "dotnetrollup", 3);
        }

        // The KB number must have 6 to 8 digits and match case-insensitively. The output is
        // normalised to upper-case "KB", so "kb5034441" becomes "KB5034441".
        var match = KbPattern.Match(rest);
        return match.Success
            ? ("kb", "KB" + match.Groups[1].Value, "kb", 4)
            : null;
    }

    // Lower-case token of [a-z0-9_], 1-40 characters: a component beyond the bound is
    // never emitted rather than truncated.
    private static string? Token(string value)
    {
        var lower = value.ToLowerInvariant();
        return lower.Length <= 40 && lower.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_') ? lower : null;
    }

    /// <summary>
    /// The package version: everything after the final tilde, under <c>Version</c>'s
    /// pattern, else null. Internal for named tests.
    /// </summary>
    internal static string? CbsVersion(string? name)
    {
        // A name without a tilde has no version, so Ver is null.
        var separator = name?.LastIndexOf('~') ?? -1;
        return separator < 0 ? null : Version(name!.Substring(separator + 1));
    }

    /// <summary>
    /// A FILETIME formed from the split DWORDs (high:low): a missing or non-positive
    /// value is null, and a plausible value is truncated to whole seconds in UTC.
    /// Internal for named tests.
    /// </summary>
    internal static DateTimeOffset? FileTime(int? high, int? low)
    {
        if (high is null || low is null)
        {
            return null;
        }

        // Casting each half to uint before widening stops sign extension. A low DWORD of -1 would
        // otherwise become 0xFFFFFFFFFFFFFFFF and wipe out the high half, but as uint it
        // contributes only 0xFFFFFFFF.
        var fileTime = ((long)(uint)high.Value << 32) | (uint)low.Value;
        return FromFileTime(fileTime);
    }

    // A FILETIME that does not name a year from 2000 to 2100, or that cannot name a date
    // at all, is null.
    private static DateTimeOffset? FromFileTime(long fileTime)
    {
        if (fileTime <= 0)
        {
            return null;
        }

        try
        {
            // FromFileTime reads the value as UTC and returns local time, so ToUniversalTime
            // brings it back to UTC. A value beyond the representable range throws
            // ArgumentOutOfRangeException, which is caught below.
            var utc = DateTimeOffset.FromFileTime(fileTime).ToUniversalTime();
            if (utc.Year < 2000 || utc.Year > 2100)
            {
                return null;
            }

            // One second is 10,000,000 ticks, so this drops the sub-second part. For example,
            // ...1234567 ticks becomes ...0000000.
            return new DateTimeOffset(utc.Ticks - (utc.Ticks % 10_000_000L), TimeSpan.Zero);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private WuListNetFx ReadNetFx()
    {
        var clrVersion = Version(_probe.ClrFileVersion());
        return new WuListNetFx
        {
            State = clrVersion is not null ? StateOk : "absent",
            ClrFileVersion = clrVersion,
        };
    }

    private WuDefenderInfo ReadDefender()
    {
        // Without the service key, Defender is reported as not_installed and the status probe is
        // never called.
        if (!_registry.KeyExists($@"SYSTEM\CurrentControlSet\Services\{DefenderServiceName}"))
        {
            return new WuDefenderInfo { State = "not_installed", RunningMode = "disabled" };
        }

        var status = _probe.DefenderStatus();
        if (status is not null)
        {
            return new WuDefenderInfo
            {
                State = StateOk,
                RunningMode = RunningMode(status.AmRunningMode),
                AntivirusEnabled = status.AntivirusEnabled,
                Platform = Version(status.AmProductVersion),
                Engine = Version(status.AmEngineVersion),
                SigVersion = Version(status.AntivirusSignatureVersion),
                SigUpdatedAt = Second(status.AntivirusSignatureLastUpdated),
            };
        }

        // Fallback ladder: the service state alone cannot distinguish passive from
        // disabled when both the status and the passive policy value are absent, so that
        // combination is unknown.
        var service = _probe.ServiceRunning(DefenderServiceName);
        string runningMode;
        // Only an explicit false means disabled. A null result falls through to the passive policy
        // checks.
        if (service == false)
        {
            runningMode = "disabled";
        }
        else if (_registry.GetDword(DefenderKey, "PassiveMode") == 1 ||
                 _registry.GetDword(AtpPolicyKey, "ForceDefenderPassiveMode") == 1)
        {
            runningMode = "passive";
        }
        else
        {
            runningMode = "unknown";
        }

        var signaturesUpdated = _registry.GetBinary(DefenderSignatureKey, "SignaturesLastUpdated");
        return new WuDefenderInfo
        {
            State = "wmi_failed",
            RunningMode = runningMode,
            Platform = PlatformFromInstallLocation(_registry.GetString(DefenderKey, "InstallLocation")),
            Engine = Version(_registry.GetString(DefenderSignatureKey, "EngineVersion")),
            SigVersion = Version(_registry.GetString(DefenderSignatureKey, "AVSignatureVersion")),
            SigUpdatedAt = signaturesUpdated is { Length: 8 } ? FromFileTime(BitConverter.ToInt64(signaturesUpdated, 0)) : null,
        };
    }

    /// <summary>
    /// Maps the raw <c>AMRunningMode</c> string to the closed set: normal, edr_block,
    /// sxs_passive, passive, or disabled; every other value, including a missing one, is
    /// unknown. Internal for the named contract case.
    /// </summary>
    internal static string RunningMode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "unknown";
        }

        var value = raw.Trim().ToLowerInvariant();
        // EDR block mode is tested before the generic "passive" check.
        if (value is "passive (edr block mode)" || value.Contains("edr", StringComparison.Ordinal))
        {
            return "edr_block";
        }

        // "sxs" is tested before "passive" for the same reason: an SxS passive value would
        // otherwise map to plain passive.
        if (value.Contains("sxs", StringComparison.Ordinal))
        {
            return "sxs_passive";
        }

        if (value.Contains("passive", StringComparison.Ordinal))
        {
            return "passive";
        }

        if (value.Contains("not running", StringComparison.Ordinal) || value.Contains("disabled", StringComparison.Ordinal))
        {
            return "disabled";
        }

        // Only the exact trimmed, lower-cased value "normal" maps to normal.
        return value == "normal" ? "normal" : "unknown";
    }

    // The platform version is the install folder's name up to its first "-"
    // ("4.18.26020.4-0"), under Version's pattern.
    internal static string? PlatformFromInstallLocation(string? installLocation)
    {
        if (string.IsNullOrWhiteSpace(installLocation))
        {
            return null;
        }

        var folder = installLocation.Trim().TrimEnd('\\', '/');
        var index = folder.LastIndexOfAny(['\\', '/']);
        var name = index >= 0 ? folder[(index + 1)..] : folder;
        var dash = name.IndexOf('-');
        return Version(dash >= 0 ? name[..dash] : name);
    }

    // Correlation order: a third-party product the SecurityCenter reports on, then a
    // running service of the closed vendor catalog, then Defender as reported or by its
    // running mode; never an enumeration of arbitrary services, drivers, or processes.
    internal WuActiveAv ResolveActiveAv(string installationType, WuDefenderInfo? defender)
    {
        var products = new SortedSet<string>(StringComparer.Ordinal);
        IReadOnlyList<WuAvProductRow>? securityCenter = null;
        // SecurityCenter is queried only when the installation type is Client. Any other type
        // relies on the service probe and Defender's mode alone.
        if (string.Equals(installationType, nameof(Patch.Management.Core.Domain.Enums.InstallationType.Client), StringComparison.Ordinal))
        {
            securityCenter = _probe.SecurityCenterAntivirus();
        }

        AvVendor? thirdPartyOn = null;
        var defenderReported = false;
        foreach (var row in securityCenter ?? Array.Empty<WuAvProductRow>())
        {
            var reported = Match(row.DisplayName);
            products.Add(reported?.Token ?? "other");
            // Only bit 0x1000 of the SecurityCenter productState is read. A row without a
            // productState, or with that bit clear, adds to Products but never selects a vendor.
            if (row.ProductState is { } productState && (productState & 0x1000) != 0 /* WSC_SECURITY_PRODUCT_STATE_ON */)
            {
                if (reported?.Token == "defender")
                {
                    defenderReported = true;
                }
                else
                {
                    // ??= keeps the first third-party row that is on. An unmatched name still wins
                    // as the vendor "other" with no product.
                    thirdPartyOn ??= reported ?? new AvVendor("other", null, Array.Empty<string>(), Array.Empty<string>());
                }
            }
        }

        AvVendor? vendorOn = null;
        // Defender has no service names, so this loop never selects it. The vendor probe covers
        // the third-party entries only.
        foreach (var vendor in KnownVendors.Where(v => v.Services.Count > 0))
        {
            // A vendor counts only when its service key exists and the probe reports the service
            // running. A null probe result counts as not running.
            var present = vendor.Services.Any(s => _registry.KeyExists($@"SYSTEM\CurrentControlSet\Services\{s}") &&
                _probe.ServiceRunning(s) == true);
            if (present)
            {
                products.Add(vendor.Token);
                vendorOn ??= vendor;
            }
        }

        var mode = defender?.RunningMode;
        // Defender counts as present unless it is not_installed or disabled. A wmi_failed read
        // with an "unknown" mode still adds "defender" to Products.
        var defenderPresent = defender is not null && defender.State != "not_installed" && mode != "disabled";
        if (defenderPresent)
        {
            products.Add("defender");
        }

        // This relies on Defender staying first in KnownVendors. Reordering the catalog changes
        // the product reported here.
        var defenderProduct = KnownVendors[0].Product;
        if (thirdPartyOn is not null)
        {
            return Av(thirdPartyOn.Token, thirdPartyOn.Product, "security_center");
        }

        if (vendorOn is not null)
        {
            return Av(vendorOn.Token, vendorOn.Product, "vendor_probe");
        }

        if (defenderReported)
        {
            return Av("defender", defenderProduct, "security_center");
        }

        if (mode == "normal")
        {
            return Av("defender", defenderProduct, "defender_mode");
        }

        // Passive, EDR-block, and SxS-passive Defender imply a third product, never a
        // Defender projection.
        if (mode is "passive" or "edr_block" or "sxs_passive")
        {
            return Av("other", source: "defender_mode");
        }

        // A null Defender argument lands here as unknown/failed. Through Collect it is never null,
        // because Guard always supplies a value.
        return defender is not null && (defender.State == "not_installed" || mode == "disabled")
            ? Av("none", source: "defender_mode")
            : Av("unknown", source: "defender_mode", state: StateFailed);

        WuActiveAv Av(string vendor, string? product = null, string? source = null, string state = StateOk) =>
            new()
            {
                State = state,
                Vendor = vendor,
                Source = source,
                Product = product,
                Products = products.Count == 0 ? null : products.Take(8).ToList(),
                DefenderActive = vendor == "defender",
            };
    }

    // A SecurityCenter name is matched against the catalog keywords; an empty or
    // unmatched name yields null.
    private static AvVendor? Match(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        return KnownVendors.FirstOrDefault(v => v.Keywords.Any(k => displayName.Contains(k, StringComparison.OrdinalIgnoreCase)));
    }

    private WuMsrtInfo ReadMsrt()
    {
        var fileVersion = Version(_probe.MrtFileVersion());
        var raw = _registry.GetString(MrtKey, "Version");
        string? lastRunId = null;
        // The GUID is normalised to lower-case "D" form, so brace or upper-case variants compare
        // equal.
        if (Guid.TryParse(raw?.Trim(), out var guid))
        {
            lastRunId = guid.ToString("D").ToLowerInvariant();
        }

        var offerOff = _registry.GetDword(MrtPolicyKey, "DontOfferThroughWUAU");
        return new WuMsrtInfo
        {
            State = fileVersion is null && lastRunId is null ? "absent" : StateOk,
            FileVersion = fileVersion,
            LastRunId = lastRunId,
            WuOfferOff = offerOff is null ? null : offerOff == 1,
        };
    }

    private WuFirmwareInfo ReadFirmware()
    {
        WuBiosInfo? bios = null;
        // A missing BIOS key leaves Bios null, but the List is still reported ok.
        if (_registry.KeyExists(BiosKey))
        {
            bios = new WuBiosInfo
            {
                Vendor = Text(_registry.GetString(BiosKey, "BIOSVendor")),
                Version = Text(_registry.GetString(BiosKey, "BIOSVersion")),
                Date = BiosDate(_registry.GetString(BiosKey, "BIOSReleaseDate")),
                Manufacturer = Text(_registry.GetString(BiosKey, "SystemManufacturer")),
                Model = Text(_registry.GetString(BiosKey, "SystemProductName")),
            };
        }

        // At most 16 entries, chosen by ascending canonical (lower-cased) GUID.
        var esrt = _registry.GetSubKeyNames(EsrtKey)
            .Select(name => (Name: name, Class: Guid.TryParse(name, out var guid) ? guid.ToString("D").ToLowerInvariant() : null))
            .Where(e => e.Class is not null)
            .OrderBy(e => e.Class, StringComparer.Ordinal)
            .Take(16)
            .Select(e =>
            {
                var path = $@"{EsrtKey}\{e.Name}";
                return new WuEsrtEntry
                {
                    Class = e.Class!,
                    Type = Unsigned(_registry.GetDword(path, "Type")),
                    Ver = Unsigned(_registry.GetDword(path, "Version")),
                    Lowest = Unsigned(_registry.GetDword(path, "LowestSupportedVersion")),
                    LastAttemptVer = Unsigned(_registry.GetDword(path, "LastAttemptVersion")),
                    LastAttemptStatus = Unsigned(_registry.GetDword(path, "LastAttemptStatus")),
                };
            })
            .ToList();

        return new WuFirmwareInfo { State = StateOk, Bios = bios, Esrt = esrt.Count == 0 ? null : esrt };
    }

    private WuFeatureInfo ReadFeature()
    {
        var policy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        // TargetReleaseVersion must be exactly 1. Otherwise both release fields stay null even
        // when their strings are set.
        var target = _registry.GetDword(policy, "TargetReleaseVersion") == 1;
        var defer = _registry.GetDword(policy, "DeferFeatureUpdatesPeriodInDays");
        return new WuFeatureInfo
        {
            State = StateOk,
            TargetRelease = target ? Text(_registry.GetString(policy, "TargetReleaseVersionInfo")) : null,
            TargetProduct = target ? Text(_registry.GetString(policy, "ProductVersion")) : null,
            DeferDays = defer is >= 0 and <= 730 ? defer : null,
        };
    }

    // The firmware date string ("08/12/2024", an InvariantCulture MM/dd/yyyy parse)
    // → "YYYY-MM-DD", else null.
    internal static string? BiosDate(string? raw)
    {
        // The parse is exact, so the month and day need two digits. "8/12/2024" returns null.
        return DateTime.TryParseExact(raw?.Trim(), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : null;
    }

    private static long? Unsigned(int? value) => value is null ? null : (uint)value.Value;

    // Truncates to whole seconds in UTC.
    private static DateTimeOffset? Second(DateTimeOffset? value) =>
        value is null ? null : new DateTimeOffset(value.Value.UtcTicks - (value.Value.UtcTicks % 10_000_000L), TimeSpan.Zero);

    // Missing or non-matching means null; "0.0.0.0" is valid because the pattern governs.
    private static string? Version(string? value)
    {
        var trimmed = value?.Trim();
        // A version needs 2 to 4 dot-separated parts of 1 to 10 digits each, and at most 32
        // characters overall. "10" alone is rejected.
        return trimmed is not null && trimmed.Length <= 32 && VersionPattern.IsMatch(trimmed) ? trimmed : null;
    }

    // Control characters removed, trimmed, and truncated to 64 characters with no
    // ellipsis; whitespace-only means absent.
    internal static string? Text(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var builder = new StringBuilder(value.Length);
        // Control characters are removed before trimming, so a value made only of control
        // characters and spaces ends up null.
        foreach (var c in value.Where(c => !char.IsControl(c)))
        {
            builder.Append(c);
        }

        var trimmed = builder.ToString().Trim();
        // The 64-character cut is applied after trimming and counts UTF-16 characters.
        return trimmed.Length == 0 ? null : trimmed.Length <= 64 ? trimmed : trimmed[..64];
    }

    /// <summary>
    /// One catalog entry: the token it is reported as, its product name, its DisplayName
    /// keywords, and the service names probed for it.
    /// </summary>
    internal sealed record AvVendor(
        string Token,
        string? Product,
        IReadOnlyList<string> Keywords,
        IReadOnlyList<string> Services);
}
