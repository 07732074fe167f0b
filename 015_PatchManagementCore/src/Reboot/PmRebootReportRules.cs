using System.Globalization;

namespace Patch.Management.Core.Reboot;

/// <summary>The identity of a reboot state report, shared by the client's queue and the server's outbox.</summary>
public static class PmRebootReportRules
{
    /// <summary>Request uid and report number: "uid#3". Two reports of one request never share it.</summary>
    public static string Key(PmRebootStateReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return report.ActionUid + "#" + report.ReportSeq.ToString(CultureInfo.InvariantCulture);
    }
}
