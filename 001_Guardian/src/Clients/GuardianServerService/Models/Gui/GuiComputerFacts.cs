/*
 * Holds one computer's inventory for the GUI. It is registered in GuardianJsonContext, so its
 * nested disk, antivirus, firewall, scan and update types are generated along with it. Every
 * member is nullable, so a field missing from the JSON stays null instead of taking a default such
 * as 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Guardian.Helpers;

namespace Guardian.Clients.GuardianServerService.Models.Gui
{
    public class GuiComputerFacts
    {
        public DateTime? CollectedAtUtc { get; set; }
        public string? Hostname { get; set; }
        public string? DomainType { get; set; }
        public string? DomainName { get; set; }

        /// <summary>
        /// A missing list stays null, while a list that is present but empty arrives as an empty
        /// list, so consumers can tell "not reported" from "none".
        /// </summary>
        public List<string>? SignedInUsers { get; set; }
        public string? ServiceAccount { get; set; }
        public List<string>? Ipv4 { get; set; }
        public List<string>? Ipv6 { get; set; }
        public List<string>? Macs { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        public string? CpuModel { get; set; }
        /// <summary>
        /// Null means the value was not supplied, which a zero count could not express.
        /// </summary>
        public int? LogicalCores { get; set; }
        public int? BaseClockMhz { get; set; }
        /// <summary>
        /// These use long because byte counts pass int's 2,147,483,647 limit quickly: 16 GiB is
        /// 17,179,869,184 bytes.
        /// </summary>
        public long? MemTotalBytes { get; set; }
        public long? MemFreeBytes { get; set; }
        public List<GuiDisk>? Disks { get; set; }
        public string? OsCaption { get; set; }
        /// <summary>
        /// Version-like values are read through FlexibleStringConverter from Guardian.Helpers
        /// instead of the default string handling; OsBuild and GuardianVersion use the same
        /// converter.
        /// </summary>
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? OsVersion { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? OsBuild { get; set; }
        public DateTime? LastBootUtc { get; set; }
        public string? TimeZone { get; set; }
        public string? DotnetRuntime { get; set; }

        public List<GuiAvProduct>? AvProducts { get; set; }
        public List<GuiFirewallProduct>? FirewallProducts { get; set; }
        public GuiWindowsFirewall? WindowsFirewall { get; set; }
        [JsonConverter(typeof(FlexibleStringConverter))]
        public string? GuardianVersion { get; set; }
        public DateTime? FirstSeenUtc { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        /// <summary>
        /// As a nullable bool this has three states: enabled, disabled, or not reported.
        /// </summary>
        public bool? RmmEnabled { get; set; }
        public GuiLastScan? LastScan { get; set; }
        public GuiLastUpdate? LastUpdate { get; set; }
    }
}
