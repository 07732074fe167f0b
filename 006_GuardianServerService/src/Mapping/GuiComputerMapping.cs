using System;
using System.Linq;
using Guardian.Core.Helpers;
using Guardian.EfCore.Models.ClientInfo;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Models.Gui;
using SettingsUpdate = Guardian.EfCore.Models.Settings.UpdateSettings;

namespace Guardian.Server.Service.Mapping
{
    /// <summary>
    /// EF -> GUI projection for the computer detail, plus the reusable computer status
    /// rule. No I/O: values are handed in as plain values.
    /// </summary>
    public static class GuiComputerMapping
    {
        // The GUI exposes vendor roles, not vendor product names.
        public const string EndpointProtectionProduct = "Endpoint protection";
        /// <summary>
        /// These role labels replace product names that mention the vendor, so the console never
        /// shows the vendor's name.
        /// </summary>
        public const string EndpointProtectionFirewall = "Endpoint protection firewall";

        /// <summary>
        /// Map one fact + its headline row into the console payload. Products whose NAME mentions
        /// the managed vendor are re-labelled to the role ("Endpoint protection" antivirus,
        /// "Endpoint protection firewall" firewall) — independently, by their own name; every
        /// other product passes through verbatim.
        /// </summary>
        public static GuiComputerFacts ForConsole(ComputerFacts facts, ClientInfo row)
        {
            // Missing facts still produce a payload built from the row. The row itself must not be
            // null.
            facts ??= new ComputerFacts();

            return new GuiComputerFacts
            {
                CollectedAtUtc = facts.CollectedAtUtc,

                Hostname = row.Hostname ?? facts.Hostname,
                DomainType = facts.DomainType,
                DomainName = facts.DomainName,
                SignedInUsers = facts.SignedInUsers,
                ServiceAccount = facts.ServiceAccount,
                Ipv4 = facts.Ipv4,
                Ipv6 = facts.Ipv6,
                Macs = NetworkHelper.FormatMacs(facts.Macs),
                Manufacturer = facts.Manufacturer,
                Model = facts.Model,
                CpuModel = facts.CpuModel,
                LogicalCores = facts.LogicalCores,
                BaseClockMhz = facts.BaseClockMhz,
                MemTotalBytes = facts.MemTotalBytes,
                MemFreeBytes = facts.MemFreeBytes,
                Disks = facts.Disks,
                OsCaption = facts.OsCaption,
                OsVersion = facts.OsVersion,
                OsBuild = facts.OsBuild,
                LastBootUtc = facts.LastBootUtc,
                TimeZone = facts.TimeZone,
                DotnetRuntime = facts.DotnetRuntime,
                // Vendor-named products re-labelled to the role; others pass through verbatim.
                AvProducts = facts.AvProducts
                    ?.Select(p => new ComputerAvProductFact
                    {
                        Name = SecurityProductName(p.Name, EndpointProtectionProduct),
                        State = p.State,
                        UpToDate = p.UpToDate
                    }).ToList(),
                FirewallProducts = facts.FirewallProducts
                    ?.Select(p => new ComputerFirewallProductFact
                    {
                        Name = SecurityProductName(p.Name, EndpointProtectionFirewall),
                        State = p.State
                    }).ToList(),
                WindowsFirewall = facts.WindowsFirewall,

                GuardianVersion = row.ClientVersion ?? facts.GuardianVersion,
                FirstSeenUtc = row.FirstSeenDate,
                LastSeenUtc = row.LastSeenDate,
                RmmEnabled = row.EsetRmmEnabled,
                LastScan = ForConsole(facts.LastScan),
                LastUpdate = ForConsole(facts.LastUpdate)
            };
        }

        // Only a name that mentions the managed vendor is a vendor product; other matches pass through.
        private static string SecurityProductName(string name, string role)
            => VendorText.Mentions(name) ? role : name;

        /// <summary>
        /// Returns a copy with vendor text stripped from the free-text fields, and null when there
        /// is no scan.
        /// </summary>
        internal static ComputerLastScanFact ForConsole(ComputerLastScanFact scan) => scan == null ? null : new ComputerLastScanFact
        {
            Targets = VendorText.Strip(scan.Targets),
            Scanned = scan.Scanned,
            Infected = scan.Infected,
            Cleaned = scan.Cleaned,
            Status = VendorText.Strip(scan.Status),
            Start = scan.Start,
            End = scan.End
        };

        internal static ComputerLastUpdateFact ForConsole(ComputerLastUpdateFact update) => update == null ? null : new ComputerLastUpdateFact
        {
            LastUpdateUtc = update.LastUpdateUtc,
            Status = VendorText.Strip(update.Status),
            LastSuccessfulUpdateUtc = update.LastSuccessfulUpdateUtc
        };
    }

    /// <summary>
    /// Pure status rule for a managed computer card. The caller passes the policy VALUE it already
    /// holds; the maximum engine age comes from <see cref="EngineMaxAgeDays"/>: Conservative 3 days,
    /// Aggressive 10 days, and no check at all on any other policy.
    /// </summary>
    public static class GuiComputerStatus
    {
        /// <summary>Days without a report before a card is "warn".</summary>
        public const int NotSeenWarnDays = 7;

        /// <summary>Fixed reason prefix so callers can recognise the engine-age condition.</summary>
        private const string EngineAgeWhy = "Detection engine is ";

        /// <summary>Status + reason for one machine, in the vocabulary ok/warn/err.</summary>
        public static (string Status, string Reason) Evaluate(
            ClientInfo client,
            SettingsUpdate? updateSetting,
            DateTime nowUtc)
        {
            // The order of these checks sets which reason wins. RMM off and stale contact give
            // warn before any engine or activation error is looked at.
            if (!client.EsetRmmEnabled)
                return ("warn", "Endpoint protection integration (RMM) is off. Guardian cannot read the protection status.");

            // A null LastSeenDate skips this check. Six and a half days still passes, and a gap of
            // exactly 7 days counts as warn.
            if (client.LastSeenDate != null && (nowUtc - client.LastSeenDate.Value).TotalDays >= NotSeenWarnDays)
            {
                // Truncated for display, so 7.9 days is shown as "7 days".
                var days = (int)(nowUtc - client.LastSeenDate.Value).TotalDays;
                return ("warn", $"Not seen for {days} days.");
            }

            // A missing engine date is an error under every policy, even when no age limit
            // applies.
            if (string.IsNullOrWhiteSpace(client.EsetSigdate))
                return ("err", "No detection engine reported.");

            if (!client.EsetActivated)
                return ("err", "Endpoint protection is not activated.");

            // Engine age is only checked when the policy defines a maximum age.
            var maxAgeDays = EngineMaxAgeDays(updateSetting);
            // A sigdate that does not parse as yyyyMMdd skips the age check and can still end in
            // "ok".
            if (maxAgeDays != null
                && DateTime.TryParseExact(client.EsetSigdate.Trim(), "yyyyMMdd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var engineDate))
            {
                // Both sides are compared as calendar days, so time of day is ignored. With now at
                // 2024-05-13 and an engine of 20240510, daysOld is 3, which is an error under
                // Conservative.
                var daysOld = (nowUtc.Date - engineDate.Date).TotalDays;
                if (daysOld >= maxAgeDays)
                {
                    // EngineOutOfDate relies on this prefix, so the reason text must keep starting
                    // with EngineAgeWhy.
                    return ("err", $"{EngineAgeWhy}{(int)daysOld} days old.");
                }
            }

            return ("ok", null);
        }

        /// <summary>True when Evaluate says the machine stopped because its engine is too old.</summary>
        public static bool EngineOutOfDate(
            ClientInfo client,
            SettingsUpdate? updateSetting,
            DateTime nowUtc)
            => Evaluate(client, updateSetting, nowUtc).Reason?.StartsWith(EngineAgeWhy,
                System.StringComparison.Ordinal) == true;

        /// <summary>
        /// Max allowed detection-engine age in days for a policy VALUE: 3 on Conservative,
        /// 10 on Aggressive, none on any other or an unknown value.
        /// </summary>
        public static int? EngineMaxAgeDays(SettingsUpdate? updateSetting) => updateSetting switch
        {
            SettingsUpdate.Conservative => 3,
            SettingsUpdate.Aggressive => 10,
            _ => null
        };
    }
}
