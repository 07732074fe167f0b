using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;
using System.Reflection;
using Guardian.Core.Helpers.ComputerFacts;
using Guardian.EfCore.Models.ClientInfo;
using Serilog;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// System-wide facts from WMI, read from the machine scope.
///
/// <para>Every read ends at Dispose, so no WMI handles are held across runs.</para>
/// </summary>
public class WmiFactsHelper : IWmiFactsHelper
{
    private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(30);
    private readonly ILogger _logger;

    private const string SecurityCenterScope = @"root\SecurityCenter2";
    private const string StorageScope = @"root\Microsoft\Windows\Storage";

    public WmiFactsHelper()
    {
        _logger = Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType);
    }

    /// <summary>
    /// Security products registered with Windows Security Center (AntiVirusProduct), with
    /// productState decoded into state and signature state. Null when the scope itself cannot be read.
    /// </summary>
    public List<ComputerAvProductFact> GetAvProducts()
    {
        return Query(
            SecurityCenterScope,
            "SELECT displayName, productState FROM AntiVirusProduct",
            o =>
            {
                // A missing productState decodes as 0, which reads as "off" and up to date.
                var (state, uptodate) = DecodeSecurityCenterState(Convert.ToUInt32(o["productState"] ?? 0u));

                return new ComputerAvProductFact
                {
                    Name = o["displayName"]?.ToString(),
                    State = state,
                    UpToDate = uptodate,
                };
            });
    }

    /// <summary>
    /// Firewalls registered with Windows Security Center (FirewallProduct).
    /// </summary>
    public List<ComputerFirewallProductFact> GetFirewallProducts()
    {
        return Query(
            SecurityCenterScope,
            "SELECT displayName, productState FROM FirewallProduct",
            o =>
            {
                var (state, _) = DecodeSecurityCenterState(Convert.ToUInt32(o["productState"] ?? 0u));

                return new ComputerFirewallProductFact
                {
                    Name = o["displayName"]?.ToString(),
                    State = state,
                };
            });
    }

    /// <summary>
    /// Drive letter to media type. MSFT_Partition joined to MSFT_PhysicalDisk by disk number,
    /// because Win32_LogicalDisk does not know whether the disk behind a volume is an SSD.
    /// </summary>
    public Dictionary<char, string>? GetVolumeMedia()
    {
        var partitions = Query(
            StorageScope,
            "SELECT DriveLetter, DiskNumber FROM MSFT_Partition",
            o => (Letter: Convert.ToChar(o["DriveLetter"] ?? '\0'), Disk: Convert.ToUInt32(o["DiskNumber"] ?? 0u)));

        var disks = Query(
            StorageScope,
            "SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk",
            o => (Id: o["DeviceId"]?.ToString(), Media: DiskMedia(Convert.ToInt32(o["MediaType"] ?? 0))));

        // If either query cannot be read, the join means nothing, so the result is null instead of
        // a partial map.
        if (partitions is null || disks is null)
        {
            return null;
        }

        // The first entry wins on a duplicate DeviceId. The partition's disk number is compared
        // with DeviceId as a decimal string.
        var mediaByDisk = disks
            .Where(d => d.Id is not null)
            .GroupBy(d => d.Id!)
            .ToDictionary(g => g.Key, g => g.First().Media);

        var map = new Dictionary<char, string>();
        foreach (var partition in partitions)
        {
            if (partition.Letter == '\0')
            {
                continue;
            }

            // Drive letters are keyed upper case.
            map[char.ToUpperInvariant(partition.Letter)] =
                mediaByDisk.TryGetValue(partition.Disk.ToString(), out var media) ? media : "unknown";
        }

        return map;
    }

    /// <summary>Windows Security Center packs the product state and the signature state into nibbles of productState.</summary>
    public static (string State, bool? UpToDate) DecodeSecurityCenterState(uint productState)
    {
        // Bits 12 to 15 hold the product state and bits 4 to 7 the signature state. For example,
        // 0x1000 gives "on" with signatures up to date.
        string state = ((productState >> 12) & 0xF) switch
        {
            0 => "off",
            1 => "on",
            2 => "snoozed",
            3 => "expired",
            _ => "unknown",
        };

        bool? uptodate = ((productState >> 4) & 0xF) switch
        {
            0 => true,
            1 => false,
            _ => null,
        };

        return (state, uptodate);
    }

    /// <summary>MSFT_PhysicalDisk.MediaType as a short name.</summary>
    public static string DiskMedia(int mediaType) => mediaType switch
    {
        3 => "hdd",
        4 => "ssd",
        _ => "unknown",
    };

    /// <summary>
    /// Runs a WMI query under the WMI timeout. Null means the scope could not be read at all,
    /// which is different from a successful query that returned nothing. A single object that
    /// fails to map is skipped rather than failing the query.
    /// </summary>
    private List<T>? Query<T>(string scope, string query, Func<ManagementBaseObject, T> map)
    {
        // These facts mean nothing off Windows; null tells the caller there is no reading.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            var options = new EnumerationOptions
            {
                Timeout = QueryTimeout,

                // An enumerator rather than a complete collection.
                ReturnImmediately = true,
                Rewindable = false,
            };

            using var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(query), options);
            using var results = searcher.Get();

            var list = new List<T>();
            // A mapping failure skips only that object. A failure to open the scope or enumerate
            // it falls into the outer catch and returns null.
            foreach (ManagementBaseObject o in results)
            {
                using (o)
                {
                    try
                    {
                        list.Add(map(o));
                    }
                    catch (Exception ex)
                    {
                        // Per object mapping failures are logged, not silent.
                        _logger.Warning("Computer facts: skipping a WMI object of {Query}: {Message}", query, ex.Message);
                    }
                }
            }

            return list;
        }
        catch (Exception ex)
        {
            _logger.Information("Computer facts: WMI {Scope} not available: {Message}", scope, ex.Message);
            return null;
        }
    }
}
