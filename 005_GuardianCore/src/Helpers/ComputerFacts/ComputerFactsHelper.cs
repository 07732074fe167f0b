/*
 * Builds one ComputerFacts snapshot of the local Windows machine in a single pass of CollectAsync.
 * Most facts are wrapped in Read, which logs a warning and leaves that field at its default on
 * failure, so later facts are still gathered. Registry facts share one 64-bit LocalMachine handle:
 * ReadString and ReadInt open subkeys under it, and it is disposed once they are done. Domain,
 * session and memory facts come from the Win32 calls in FactsNative. The two endpoint agent reads
 * run last, one after the other, through ReadRmmAsync, and the public static mappers turn their
 * replies into the update and scan facts.
 */
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Guardian.Core.ESETTools;
using Guardian.Core.Models.Eset;
using Guardian.EfCore.Models.ClientInfo;
using Microsoft.Win32;

namespace Guardian.Core.Helpers.ComputerFacts {
    /// <summary>
    /// Gathers the computer facts from the registry, Win32, WMI and the ESET
    /// management agent's status.
    /// </summary>
    public class ComputerFactsHelper : IComputerFactsHelper {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string CpuKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
        /// <summary>
        /// Both firewall roots end in a backslash so a profile subkey name is appended straight on,
        /// as in FirewallPolicyKey + "PublicProfile". The local root names the private profile
        /// StandardProfile.
        /// </summary>
        private const string FirewallPolicyKey = @"SOFTWARE\Policies\Microsoft\WindowsFirewall\";
        private const string FirewallLocalKey =
            @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\";

        /// <summary>
        /// Upper bound on each query to the endpoint agent; a slow answer fails
        /// on its own, with the rest of the facts already gathered.
        /// </summary>
        private static readonly TimeSpan RmmTimeout = TimeSpan.FromSeconds(60);

        private readonly IEsetInformation _esetInformation;
        /// <summary>
        /// Optional. When absent, the disk media, antivirus and firewall product reads return null
        /// through the null-conditional calls, and every disk then reports media "unknown".
        /// </summary>
        private readonly IWmiFactsHelper? _wmi;
        private readonly Serilog.ILogger _logger;

        public ComputerFactsHelper(IEsetInformation esetInformation,
            IWmiFactsHelper? wmi = null) {
            _esetInformation = esetInformation;
            _wmi = wmi;
            // Log entries carry this class as their source context.
            _logger = Serilog.Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType!);
        }

        /// <summary>
        /// Fields are filled in order, synchronously up to the two awaited agent reads at the end.
        /// A caller cancellation during those reads propagates, while most other failures only
        /// leave the affected field at its default. CollectedAtUtc is stamped when collection
        /// starts, not when it ends.
        /// </summary>
        public async Task<Guardian.EfCore.Models.ClientInfo.ComputerFacts> CollectAsync(CancellationToken ct = default) {
            var facts = new Guardian.EfCore.Models.ClientInfo.ComputerFacts {
                CollectedAtUtc = DateTime.UtcNow
            };

            // Identity and network.
            facts.Hostname = Read("hostname", GetHostname);

            var domain = Read("domain", FactsNative.GetDomain);
            // A failed read yields the default tuple (null, null), so the type falls back to
            // "unknown" and the name stays null.
            facts.DomainType = domain.type ?? "unknown";
            facts.DomainName = domain.name;

            // Null means the session enumeration failed or threw. An empty list means it ran but
            // found no qualifying user.
            facts.SignedInUsers = Read("signed-in users", FactsNative.GetSignedInUsers);

            facts.ServiceAccount = Read("service account",
                () => WindowsIdentity.GetCurrent().Name);

            // On failure both lists are null rather than empty, because the default tuple holds
            // nulls.
            var addresses = Read("addresses", GetAddresses);
            facts.Ipv4 = addresses.ipv4;
            facts.Ipv6 = addresses.ipv6;

            facts.Macs = Read("MAC addresses",
                () => NetworkHelper.FormatMacs(NetworkHelper.GetPhysicalMacAddresses()));

            // Everything that can only come from documented registry values,
            // read through a 64-bit registry view from a 32-bit process too.
            var machine = Read("registry",
                () => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64));
            // If opening the hive failed, machine is null. Each helper below then throws inside
            // its own Read, so every registry-based field stays null and the finally skips
            // disposal.
            try {
                facts.Manufacturer = Read("manufacturer",
                    () => ReadString(machine, BiosKey, "SystemManufacturer"));
                facts.Model = Read("model",
                    () => ReadString(machine, BiosKey, "SystemProductName"));

                facts.CpuModel = Read("CPU model",
                    () => ReadString(machine, CpuKey, "ProcessorNameString"));
                facts.BaseClockMhz = Read("CPU clock",
                    () => ReadInt(machine, CpuKey, "~MHz"));

                // Build and revision are read once and reused for both the caption and OsBuild.
                var build = Read("build",
                    () => ReadString(machine, CurrentVersionKey, "CurrentBuildNumber"));
                var revision = Read("update revision",
                    () => ReadInt(machine, CurrentVersionKey, "UBR"));

                // ProductName still reads "Windows 10 ..." on Windows 11; the
                // build is the reliable discriminator.
                facts.OsCaption = Read("caption",
                    () => OsCaption(ReadString(machine, CurrentVersionKey, "ProductName"), build));
                // ReadString turns a missing or blank value into null, which lets ?? fall through
                // from DisplayVersion to ReleaseId and then to the running OS's major.minor, such
                // as "10.0".
                facts.OsVersion = Read("feature release",
                    () => ReadString(machine, CurrentVersionKey, "DisplayVersion")
                       ?? ReadString(machine, CurrentVersionKey, "ReleaseId")
                       ?? $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}");
                // Build "19045" with revision 3693 gives "19045.3693", and without a revision just
                // "19045". With no build the field is null whatever the revision.
                facts.OsBuild = string.IsNullOrEmpty(build)
                    ? null
                    : revision == null ? build : $"{build}.{revision}";

                // Each profile pairs the group-policy key with the local store's key. If any read
                // here throws, the whole firewall fact is null, not just one profile.
                facts.WindowsFirewall = Read("Windows firewall", () => new WindowsFirewallFact {
                    Domain = ResolveFirewallProfile(
                        ReadInt(machine, FirewallPolicyKey + "DomainProfile", "EnableFirewall"),
                        ReadInt(machine, FirewallLocalKey + "DomainProfile", "EnableFirewall")),
                    Private = ResolveFirewallProfile(
                        ReadInt(machine, FirewallPolicyKey + "PrivateProfile", "EnableFirewall"),
                        ReadInt(machine, FirewallLocalKey + "StandardProfile", "EnableFirewall")),
                    Public = ResolveFirewallProfile(
                        ReadInt(machine, FirewallPolicyKey + "PublicProfile", "EnableFirewall"),
                        ReadInt(machine, FirewallLocalKey + "PublicProfile", "EnableFirewall")),
                });
            } finally {
                // Disposed only after every registry read above has used it.
                machine?.Dispose();
            }

            // Capacity and time.
            facts.LogicalCores = Environment.ProcessorCount;

            // On failure both values are null through the default tuple.
            var memory = Read("memory", FactsNative.GetMemory);
            facts.MemTotalBytes = memory.total;
            facts.MemFreeBytes = memory.free;

            // When the media query fails the disks just carry no media class.
            var media = Read("disk media", () => _wmi?.GetVolumeMedia());

            // Media maps an upper-case drive letter to its media class. When it is null, every
            // disk reports "unknown".
            facts.Disks = Read("disks", () => GetDisks(media));

            // TickCount64 counts milliseconds since boot. At 10:00:05.750 UTC with 3,600,000 ms
            // elapsed, the boot is 09:00:05.750, stored as 09:00:05.
            facts.LastBootUtc = Read("last boot",
                // Truncate to whole seconds: the millisecond tick count rounds
                // the derived instant differently every sample.
                () => TruncateToSeconds(DateTime.UtcNow
                    - TimeSpan.FromMilliseconds(Environment.TickCount64)));
            facts.TimeZone = Read("time zone", () => TimeZoneInfo.Local.Id);
            facts.DotnetRuntime = RuntimeInformation.FrameworkDescription;

            // Security products.
            facts.AvProducts = Read("antivirus products", () => _wmi?.GetAvProducts());
            facts.FirewallProducts = Read("firewall products", () => _wmi?.GetFirewallProducts());

            // Null when there is no entry assembly or it carries no version. Like the runtime
            // description above, it is read outside Read.
            facts.GuardianVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

            // Update status and scan log from the ESET agent, each bounded by
            // the agent timeout.
            var status = await ReadRmmAsync("update status",
                _esetInformation.GetUpdateStatusAsync, ct);
            // Agent timestamps are interpreted in this machine's time zone. A null status from a
            // failed or timed-out read gives a null fact.
            facts.LastUpdate = MapUpdateStatus(status, TimeZoneInfo.Local);

            var scanLog = await ReadRmmAsync("scan log",
                _esetInformation.GetScanLogsAsync, ct);
            // A null log, from a failed or timed-out read, gives a null scan fact.
            facts.LastScan = MapLastScan(scanLog, TimeZoneInfo.Local);

            return facts;
        }

        /// <summary>
        /// Reads one fact, swallowing failures with a warning: no single fact
        /// may take the whole collection out with it.
        /// </summary>
        private T? Read<T>(string fact, Func<T?> read) {
            try {
                return read();
            } catch (Exception e) {
                // Only the message is logged, not the stack trace.
                _logger.Warning("Computer facts: could not read the {Fact}: {Message}", fact, e.Message);
                // For a reference or nullable type this is null. For a tuple such as the domain or
                // memory pair it is a tuple of nulls, which callers unpack.
                return default;
            }
        }

        /// <summary>
        /// An endpoint-agent read under <see cref="RmmTimeout"/>, with the
        /// same swallow-and-warn boundary as <see cref="Read{T}"/>. A caller
        /// cancellation is not swallowed.
        /// </summary>
        private async Task<T?> ReadRmmAsync<T>(string fact,
            Func<Task<T?>> read, CancellationToken ct) where T : class {
            try {
                // WaitAsync stops waiting after the timeout, with a TimeoutException, or on
                // cancellation. It does not stop the agent call itself.
                return await read().WaitAsync(RmmTimeout, ct);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch (Exception e) {
                _logger.Warning("Computer facts: could not read the {Fact} from the " +
                    "endpoint protection: {Message}", fact, e.Message);
                // The class constraint makes this default a null.
                return default;
            }
        }

        private static string? GetHostname() {
            // An empty DNS host name falls back to the COMPUTERNAME environment variable, which
            // may itself be null.
            var name = Dns.GetHostName();
            return string.IsNullOrEmpty(name)
                ? Environment.GetEnvironmentVariable("COMPUTERNAME")
                : name;
        }

        private static (List<string> ipv4, List<string> ipv6) GetAddresses() {
            var ipv4 = new List<string>();
            var ipv6 = new List<string>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
                // An interface that is not Up is skipped together with all its addresses.
                if (nic.OperationalStatus != OperationalStatus.Up) continue;

                // Loopback and tunnel adapters are not reported.
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses) {
                    var address = unicast.Address;
                    if (IPAddress.IsLoopback(address)) continue;

                    if (address.AddressFamily == AddressFamily.InterNetwork) {
                        // Duplicates across adapters are dropped by string comparison, keeping
                        // first-seen order.
                        if (!ipv4.Contains(address.ToString())) ipv4.Add(address.ToString());
                    } else if (address.AddressFamily == AddressFamily.InterNetworkV6) {
                        // Only IPv6 link-local addresses are filtered here. IPv4 addresses have no
                        // such check.
                        if (address.IsIPv6LinkLocal) continue;
                        if (!ipv6.Contains(address.ToString())) ipv6.Add(address.ToString());
                    }
                }
            }
            return (ipv4, ipv6);
        }

        private static List<ComputerDiskFact> GetDisks(Dictionary<char, string>? media) {
            var disks = new List<ComputerDiskFact>();
            foreach (var drive in DriveInfo.GetDrives()) {
                // Only fixed drives that report ready are listed, so removable, network and
                // optical drives are left out.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;

                // A name like "c:\" yields 'C', so the media lookup is by upper-case letter. An
                // empty name uses '\0'.
                var letter = string.IsNullOrEmpty(drive.Name)
                    ? '\0'
                    : char.ToUpperInvariant(drive.Name[0]);
                // If a size query throws for one drive, the exception escapes GetDisks and Read
                // drops the whole disk list.
                disks.Add(new ComputerDiskFact {
                    Volume = drive.Name,
                    Media = media != null && media.TryGetValue(letter, out var value)
                        ? value
                        : "unknown",
                    SizeBytes = drive.TotalSize,
                    FreeBytes = drive.TotalFreeSpace,
                });
            }
            return disks;
        }

        private static string? ReadString(RegistryKey root, string path, string name) {
            // The subkey handle is disposed on return. A missing subkey or value yields null
            // through the null-conditional chain.
            using var key = root.OpenSubKey(path);
            var value = key?.GetValue(name)?.ToString()?.Trim();
            // Whitespace-only values trim to empty and are reported as null, so callers can chain
            // alternatives with ??.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static int? ReadInt(RegistryKey root, string path, string name) {
            using var key = root.OpenSubKey(path);
            // Only a DWORD value, which arrives boxed as int, counts. A QWORD, a string or a
            // missing value gives null.
            return key?.GetValue(name) is int value ? value : null;
        }

        /// <summary>The instant with its sub-second part dropped.</summary>
        private static DateTime TruncateToSeconds(DateTime value) =>
            new(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), value.Kind);

        /// <summary>
        /// The product name with Windows 11 applied: the registry still reports
        /// "Windows 10" there, and the build number — 22000 and up — is what
        /// tells the two apart.
        /// </summary>
        public static string? OsCaption(string? productName, string? build) {
            // A missing or empty product name gives null regardless of build.
            if (string.IsNullOrEmpty(productName)) return null;
            // Build "22631" turns "Windows 10 Pro" into "Windows 11 Pro". Build "19045", a missing
            // build or a non-numeric one leaves the name as read.
            if (!int.TryParse(build, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var number)
                || number < 22000) return productName;

            // Replace is ordinal and case-sensitive, so a name without the exact text "Windows 10"
            // comes back unchanged.
            return productName.Replace("Windows 10", "Windows 11");
        }

        /// <summary>
        /// The profile state the firewall actually enforces. The policy value
        /// wins whenever it is present, and the local configuration only
        /// holds while the policy is silent. A policy value set to zero
        /// is an explicit off, not an absence: only a null is.
        /// </summary>
        public static bool? ResolveFirewallProfile(int? policy, int? local) {
            // Policy 0 with local 1 gives false. Policy null with local 1 gives true. Both null
            // gives null.
            if (policy != null) return policy != 0;
            if (local != null) return local != 0;
            return null;
        }

        /// <summary>
        /// The fact from ESET update status, or null when the agent reported
        /// nothing worth carrying. The status text is blank-trimmed.
        /// </summary>
        public static ComputerLastUpdateFact? MapUpdateStatus(
            RMMStatusUpdate? status, TimeZoneInfo endpointZone) {

            // A null status, a null result or a result of another type all give null.
            if (status?.Result is not RMMUpdateStatusDetail detail) return null;

            // Times go through RmmTime with the endpoint's zone, and blank result text becomes
            // null.
            var fact = new ComputerLastUpdateFact {
                LastUpdateUtc = RmmTime.Parse(detail.LastUpdateTime, endpointZone),
                Status = string.IsNullOrWhiteSpace(detail.LastUpdateResult)
                    ? null : detail.LastUpdateResult.Trim(),
                LastSuccessfulUpdateUtc = RmmTime.Parse(detail.LastSuccessfulUpdateTime, endpointZone),
            };

            // A detail whose three fields all came back empty is reported as no fact at all.
            return fact.LastUpdateUtc == null && fact.Status == null
                && fact.LastSuccessfulUpdateUtc == null ? null : fact;
        }

        /// <summary>
        /// The scan the management agent knows most recently finished, carried
        /// whole. The completed-scan records are preferred over the general log
        /// list, and the record with the latest start of all is taken.
        /// </summary>
        public static ComputerLastScanFact? MapLastScan(RMMLogScan? scanLog,
            TimeZoneInfo endpointZone) {

            var scanLogDetail = scanLog?.Result?.Scanlog;
            // Records are used only when non-empty. Otherwise Logs is used, even if that list is
            // itself empty or null.
            var records = scanLogDetail?.Records is { Count: > 0 } completed
                ? completed
                : scanLogDetail?.Logs;
            if (records is null || records.Count == 0) return null;

            // Null entries are dropped before mapping, and counts that do not parse become null
            // rather than failing the mapping.
            var facts = records.Where(r => r != null)
                .Select(r => new ComputerLastScanFact {
                    Targets = string.IsNullOrWhiteSpace(r.Targets) ? null : r.Targets.Trim(),
                    Scanned = ParseCount(r.Scanned),
                    Infected = ParseCount(r.Infected),
                    Cleaned = ParseCount(r.Cleaned),
                    Status = string.IsNullOrWhiteSpace(r.Status) ? null : r.Status.Trim(),
                    Start = RmmTime.Parse(r.StartTime, endpointZone),
                    End = RmmTime.Parse(r.EndTime, endpointZone),
                })
                .ToList();

            // The sort key is Start, or End when Start is missing, and records with neither are
            // skipped. A record starting 09:00 loses to one with only End 10:00. Ties keep list
            // order. If no record has a time, the first mapped one is returned, and an empty list
            // gives null.
            return facts
                .Where(s => (s.Start ?? s.End) != null)
                .OrderByDescending(s => s.Start ?? s.End)
                .FirstOrDefault()
                ?? facts.FirstOrDefault();
        }

        /// <summary>
        /// The agent's textual count carried as a number, or null when it is
        /// missing or not a number at all. Thousands separators are tolerated.
        /// </summary>
        private static long? ParseCount(string? text) {
            // Null, empty and whitespace-only text give null before any parsing.
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Under the invariant culture "1,234" gives 1234 and "-2" gives -2, while "12.5" or
            // "n/a" give null.
            return long.TryParse(text.Trim(),
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                | NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands,
                CultureInfo.InvariantCulture,
                out var count) ? count : null;
        }
    }

    /// <summary>
    /// Documented Win32 calls the framework has no answer for: network join
    /// state, the interactive sessions and physical memory.
    /// </summary>
    internal static class FactsNative {
        /// <summary>
        /// Returns zero on success. The name buffer is allocated by the API and released with
        /// NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string? server, out IntPtr nameBuffer,
            out NetJoinStatus status);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Values mirror the Win32 NETSETUP_JOIN_STATUS enumeration, so the integer the API writes
        /// maps straight onto them.
        /// </summary>
        private enum NetJoinStatus {
            Unknown = 0,
            Unjoined = 1,
            Workgroup = 2,
            Domain = 3
        }

        /// <summary>
        /// Version must be 1. The session array it returns is released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version,
            out IntPtr sessionInfo, out int count);

        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId,
            int infoClass, out IntPtr buffer, out int bytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        /// <summary>
        /// Field order and types mirror WTS_SESSION_INFO so PtrToStructure can read one element per
        /// stride.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WtsSessionInfo {
            public int SessionId;
            public IntPtr WinStationName;
            public int State;
        }

        /// <summary>
        /// Connection states from WTS_CONNECTSTATE_CLASS and info classes from WTS_INFO_CLASS, as
        /// the API numbers them.
        /// </summary>
        private const int WtsActive = 0;
        private const int WtsDisconnected = 4;
        private const int WtsUserName = 5;
        private const int WtsDomainName = 7;

        /// <summary>
        /// Mirrors MEMORYSTATUSEX. The API requires Length to hold the struct size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct MemoryStatusEx {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        public static (string? type, string? name) GetDomain() {
            // Any nonzero status means the call failed, reported as "unknown" with no name.
            if (NetGetJoinInformation(null, out var nameBuffer, out var status) != 0) {
                return ("unknown", null);
            }
            try {
                // The name is copied into a managed string before the finally frees the native
                // buffer.
                var name = nameBuffer == IntPtr.Zero
                    ? null
                    : Marshal.PtrToStringUni(nameBuffer);
                // An unjoined machine's name is dropped, and an unrecognised status drops it too.
                return status switch {
                    NetJoinStatus.Domain => ("domain", name),
                    NetJoinStatus.Workgroup => ("workgroup", name),
                    NetJoinStatus.Unjoined => ("unjoined", null),
                    _ => ("unknown", null),
                };
            } finally {
                if (nameBuffer != IntPtr.Zero) NetApiBufferFree(nameBuffer);
            }
        }

        public static List<string>? GetSignedInUsers() {
            // IntPtr.Zero targets the local server. On failure null is returned, which is distinct
            // from an empty list.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessionBuffer, out var count)) {
                return null;
            }
            var users = new List<string>();
            try {
                var size = Marshal.SizeOf<WtsSessionInfo>();
                // Elements are read at sessionBuffer + i * size, walking the native array by
                // struct size.
                for (var i = 0; i < count; i++) {
                    var session = Marshal.PtrToStructure<WtsSessionInfo>(
                        sessionBuffer + i * size);
                    // Only active and disconnected sessions count, so a user who disconnected but
                    // stayed logged on is still listed.
                    if (session.State != WtsActive && session.State != WtsDisconnected) continue;

                    var user = QuerySessionString(session.SessionId, WtsUserName);
                    // Sessions with no user name, such as the services session, are skipped.
                    if (string.IsNullOrWhiteSpace(user)) continue;

                    var domain = QuerySessionString(session.SessionId, WtsDomainName);
                    var account = string.IsNullOrWhiteSpace(domain)
                        ? user
                        : domain + "\\" + user;
                    // A user with several sessions is listed once, compared case-insensitively.
                    if (!users.Contains(account, StringComparer.OrdinalIgnoreCase)) {
                        users.Add(account);
                    }
                }
            } finally {
                // Runs even if a query inside the loop throws.
                WTSFreeMemory(sessionBuffer);
            }
            return users;
        }

        private static string? QuerySessionString(int sessionId, int infoClass) {
            // Returns null on failure. On success the native string is copied before the buffer is
            // freed.
            if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass,
                    out var buffer, out _)) {
                return null;
            }
            try {
                return Marshal.PtrToStringUni(buffer);
            } finally {
                WTSFreeMemory(buffer);
            }
        }

        public static (long? total, long? free) GetMemory() {
            var status = new MemoryStatusEx {
                Length = (uint)Marshal.SizeOf<MemoryStatusEx>()
            };
            // On failure both values are null.
            if (!GlobalMemoryStatusEx(ref status)) return (null, null);

            // Available physical memory is reported as free, and the unsigned byte counts are cast
            // to long.
            return ((long)status.TotalPhys, (long)status.AvailPhys);
        }
    }
}
