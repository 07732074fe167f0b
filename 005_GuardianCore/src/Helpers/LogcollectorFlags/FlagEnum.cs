/*
 * Defines the bit flags that select which artifacts a log collection gathers. Each flag carries a
 * Description used as readable text. Flags are combined with bitwise OR into one long value.
 */
using System.ComponentModel;

namespace Guardian.Core.Helpers.LogcollectorFlags;

/// <summary>
/// Flags combine; for example, Proc | Drives | Warn is 1 + 2 + 524288 = 524291.
/// </summary>
[Flags]
public enum FlagEnum : long
{
    [Description("Running processes(open handles and loaded DLLs)")]
    Proc = 1 << 0,

    [Description("Drives info")] Drives = 1 << 1,

    [Description("Application event log")]
    EvLogApp = 1 << 2,

    [Description("System event log")] EvLogSys = 1 << 3,

    [Description("SetupAPI logs")] SetupAPI = 1 << 4,

    [Description("Terminal services | LSM operational event log")]
    EvLogLSM = 1 << 5,

    [Description("ESET SysInspector log")]
    SysIn = 1 << 6,

    [Description("Drivers install logs")] DrvLog = 1 << 7,

    [Description("Network configuration")] NetCnf = 1 << 8,

    [Description("Winsock LSP catalog")] WinsockCat = 1 << 9,

    [Description("WFP filters")] WFPFil = 1 << 10,

    [Description("Complete Windows Registry content")]
    AllReg = 1 << 11,

    [Description("List of files in temporary directories")]
    TmpList = 1 << 12,

    [Description("ESET product configuration")]
    ProdCnf = 1 << 13,

    [Description("ESET data and install directory file list")]
    DirList = 1 << 14,

    [Description("ESET drivers")] Drivers = 1 << 15,

    [Description("ESET Registry key content")]
    EsetReg = 1 << 16,

    [Description("Info about quarantined files")]
    QInfo = 1 << 17,

    [Description("Quarantined files")] QFiles = 1 << 18,

    [Description("ESET Events log")] Warn = 1 << 19,

    [Description("ESET Detected threats log")]
    Threat = 1 << 20,

    [Description("ESET Computer scan logs")]
    OnDem = 1 << 21,

    [Description("ESET HIPS log")] Hips = 1 << 22,

    [Description("ESET Network protection log")]
    Fw = 1 << 23,

    [Description("ESET Personal firewall configuration")]
    FwCnf = 1 << 24,

    [Description("ESET Filtered websites log")]
    Web = 1 << 25,

    [Description("ESET Device control log")]
    Dev = 1 << 26,

    [Description("ESET Web control log")] WebCtl = 1 << 27,

    [Description("ESET Blocked files log")]
    BlkF = 1 << 28,

    [Description("ESET Sent files log")] SentF = 1 << 29,

    [Description("ESET Spam log")] Spam = 1 << 30,

    /// <summary>
    /// From bit 31 on, the shifts use 1L. As an int, 1 &lt;&lt; 31 is negative, and widening it to
    /// long would set every high bit.
    /// </summary>
    [Description("Local cache database")]
    ScanCache = 1L << 31,

    /// <summary>
    /// An int shift masks its count to five bits, so 1 &lt;&lt; 32 would give 1 and collide with
    /// Proc. 1L keeps the value at 4294967296.
    /// </summary>
    [Description("ESET Antispam configuration and diagnostic logs")]
    SpamDiag = 1L << 32,

    /// <summary>
    /// Diag is the highest flag at 8589934592, so all flags together equal 2^34 - 1 = 17179869183.
    /// </summary>
    [Description("General product diagnostics logs")]
    Diag = 1L << 33
}
