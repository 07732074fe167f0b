using System.Management;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.EfCore.Models.ClientInfo;
using Serilog;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// Read-only WMI poll of currently-attached USB devices. Returns a list keyed
/// on serial so the periodic Sync can replace whatever was there before.
/// The WMI query is restricted to USB devices to keep the poll cheap.
/// </summary>
public class UsbDeviceEnumerator : IUsbDeviceEnumerator
{
    private readonly ILogger _logger;

    // HResults of WMI failures that mean the operating system is starting or
    // stopping: a query that fails while the OS is coming up or going down.
    private static readonly uint[] ShutdownCodes =
    {
        0x8007045Bu, // a system shutdown is in progress
        0x80041033u, // WMI is shutting down
        0x80010108u  // the object invoked has disconnected from its clients
    };
    private static readonly uint[] NotUpYetCodes =
    {
        0x80040154u, // class not registered yet
        0x800706BAu  // the RPC server is unavailable
    };

    // A failure around a (re)start resolves itself; within this window after
    // boot it is not worth an alarm.
    public static readonly TimeSpan BootWindow = TimeSpan.FromMinutes(10);

    // Tracks the streak of failing polls, so a failure that keeps coming back
    // is reported once for the streak and again when the failure changes.
    internal static WmiPollFailures Failures { get; set; } = new();

    /// <summary>
    /// Called only from the WMI failure path, which runs only after the Windows check.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public UsbDeviceEnumerator()
    {
        _logger = Log.ForContext(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
    }

    public List<DeviceInfo> GetConnectedUsbDevices(string hostname)
    {
        var devices = new List<DeviceInfo>();

        // On other systems the poll returns an empty list and leaves the failure streak untouched.
        if (!OperatingSystem.IsWindows()) return devices;

        try
        {
            using var searcher = new ManagementObjectSearcher(
                new SelectQuery("SELECT Name, Manufacturer, PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'"));

            foreach (ManagementObject mo in searcher.Get().Cast<ManagementObject>())
            {
                try
                {
                    // Each device has its own try, so one unreadable object is skipped instead of
                    // losing the whole poll.
                    var (classId, serial) = ParseUsbIdentity(mo["PNPDeviceID"]?.ToString());
                    DeviceInfo deviceInfo = new DeviceInfo
                    {
                        Hostname = hostname,
                        Serial = serial,
                        Manufacturer = mo["Manufacturer"]?.ToString(),
                        Model = mo["Name"]?.ToString(),
                        ClassId = classId,
                        LastGroup = "USB",
                        LastEventDetails = "Currently connected",
                        LastSeen = DateTime.UtcNow,
                        Source = "Windows"
                    };
                    devices.Add(deviceInfo);
                }
                catch (Exception exception)
                {
                    _logger.Warning("Skipping a USB device WMI object: " + exception.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // The logged code is the outer exception's; the starting-or-stopping test also
            // searches inner exceptions.
            uint code = WmiErrorCode(ex);
            // Starting or stopping failures neither count toward the streak nor reset it.
            if (IsWmiStartingOrStopping(ex, Uptime(), IsShuttingDown()))
            {
                _logger.Information("WMI not available (Windows starting or stopping, 0x{HResult:X8}), USB poll skipped", code);
            }
            else if (UsbDeviceEnumerator.Failures.Failure(code) == WmiPollFailures.Report.Error)
            {
                _logger.Error("WMI fails for {Count} USB polls in a row (0x{HResult:X8}): {Message}. Polls go on every minute; logged again when it changes",
                    UsbDeviceEnumerator.Failures.Consecutive, code, ex.Message);
            }
            else
            {
                _logger.Debug("USB poll via WMI failed ({Count} in a row, 0x{HResult:X8}): {Message}",
                    UsbDeviceEnumerator.Failures.Consecutive, code, ex.Message);
            }
            return devices;
        }

        // Reached only after a complete query; it ends any failing streak.
        if (UsbDeviceEnumerator.Failures.Success())
        {
            _logger.Information("WMI answers the USB poll again");
        }

        // Dedupe — same serial can appear under several PNP children. A device
        // without a serial groups by maker, model and class instead.
        return devices
            .GroupBy(d => !string.IsNullOrEmpty(d.Serial)
                ? $"{d.Serial}|{d.Manufacturer}|{d.Model}"
                : $"|{d.Manufacturer}|{d.Model}|{d.ClassId}")
            .Select(g => g.First())
            .ToList();
    }

    /// <summary>
    /// TickCount64 counts milliseconds since boot and, unlike the 32-bit TickCount, does not wrap
    /// after about 24.9 days.
    /// </summary>
    private static TimeSpan Uptime() => TimeSpan.FromMilliseconds(Environment.TickCount64);

    private static bool IsShuttingDown()
    {
        // If the call fails, the machine counts as not shutting down, so the not-yet-up codes are
        // forgiven only within BootWindow.
        try
        {
            return GetSystemMetrics(0x2000) != 0; // SM_SHUTTINGDOWN
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Is this a WMI failure while Windows is starting or stopping? Shutdown
    /// codes always count. The not-yet-started codes count only within
    /// <see cref="BootWindow"/> of <paramref name="uptime"/> or while a
    /// shutdown is in progress; on a machine that has been up for longer they
    /// are real WMI trouble and must stay loud.
    /// </summary>
    public static bool IsWmiStartingOrStopping(Exception ex, TimeSpan uptime, bool shuttingDown)
    {
        // A match anywhere in the InnerException chain counts.
        for (Exception? inner = ex; inner != null; inner = inner.InnerException)
        {
            uint code = ErrorCodeOf(inner);
            if (Array.IndexOf(ShutdownCodes, code) >= 0)
            {
                return true;
            }
            // Example: 0x800706BA at 5 minutes of uptime returns true. At 2 hours with no shutdown
            // it returns false.
            if (Array.IndexOf(NotUpYetCodes, code) >= 0 && (uptime < BootWindow || shuttingDown))
            {
                return true;
            }
        }
        return false;
    }

    // ManagementException.ErrorCode is a ManagementStatus enum; it is turned
    // into a number so it reads like the surrounding HRESULTs.
    public static uint WmiErrorCode(Exception ex) => ErrorCodeOf(ex);

    private static uint ErrorCodeOf(Exception e)
        => e is ManagementException mex ? (uint)mex.ErrorCode : (uint)e.HResult;

    public static (string? classId, string? serial) ParseUsbIdentity(string? pnpDeviceId)
    {
        if (string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            return (null, null);
        }

        // PNPDeviceId looks like: USB\VID_xxxx&PID_yyyy\SERIAL
        var parts = pnpDeviceId.Split('\\');
        // Example: "USB\VID_xxxx&PID_yyyy\ABC123" gives classId "USB\VID_xxxx&PID_yyyy" and serial
        // "ABC123". An id with no backslash is its own classId, with no serial.
        string classId = parts.Length >= 2 ? $"{parts[0]}\\{parts[1]}" : pnpDeviceId;
        string? serial = null;
        if (parts.Length >= 3)
        {
            string raw = parts[2];
            // An instance id containing '&' is generated by Windows, not a
            // serial — drop it.
            if (!string.IsNullOrEmpty(raw) && !raw.Contains('&'))
            {
                serial = raw;
            }
        }
        return (classId, serial);
    }
}

/// <summary>
/// Counts the streak of consecutive failed WMI polls and decides how loudly
/// each one is reported: an error once the streak is long enough, and again
/// only when the failure code changes.
/// </summary>
public sealed class WmiPollFailures
{
    public enum Report { Debug, Error }

    /// <summary>
    /// How many polls may fail in a row before the streak is an error.
    /// </summary>
    public const int ErrorAfter = 5;

    private uint? _reportedCode;

    public int Consecutive { get; private set; }

    public Report Failure(uint code)
    {
        Consecutive++;
        // With ErrorAfter = 5, polls 1 to 4 are Debug and poll 5 is Error. Later polls with the
        // same code are Debug, and a new code is Error once and becomes the remembered one.
        if (Consecutive < ErrorAfter || _reportedCode == code)
        {
            return Report.Debug;
        }
        _reportedCode = code;
        return Report.Error;
    }

    /// <summary>
    /// True when this ends a failing streak that was reported as an error, so
    /// the recovery is logged too.
    /// </summary>
    public bool Success()
    {
        // Only a streak that reached Error makes this true. A streak of three Debug failures
        // resets without a recovery message.
        bool wasFailing = _reportedCode.HasValue;
        Consecutive = 0;
        _reportedCode = null;
        return wasFailing;
    }
}
