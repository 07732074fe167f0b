using Guardian.Core.Secrets;

namespace Guardian.Core.Helpers;

/// <summary>
/// Tracks consecutive self-heal bootstrap attempts and decides when a
/// failure streak is due to be reported.
///
/// <para>Pure policy, no Windows APIs.</para>
/// </summary>
public sealed class BootstrapFailureTracker
{
    /// <summary>
    /// Consecutive failures after which the vessel is reported unhealthy.
    /// </summary>
    public const int FailureThreshold = 3;

    /// <summary>
    /// Minimum gap between repeated "unable to fix" reports for one
    /// unbroken failure streak.
    /// </summary>
    public static readonly TimeSpan ReportInterval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Counts failures since the last success. It keeps growing beyond the threshold.
    /// </summary>
    public int Attempts { get; private set; }
    public DateTimeOffset? FailingSince { get; private set; }
    public string? LastError { get; private set; }
    private DateTimeOffset? _lastReport;

    /// <summary>True once the failure threshold has been reached.</summary>
    public bool Failed => Attempts >= FailureThreshold;

    /// <summary>Records one failed attempt. Returns true only when an unhealthy
    /// report is due (threshold reached, report interval elapsed).</summary>
    public bool RecordFailure(string error, DateTimeOffset now)
    {
        Attempts++;
        LastError = error;
        // Kept from the first failure of the streak. Later failures do not move it.
        FailingSince ??= now;

        if (Attempts < FailureThreshold) return false;
        // With the threshold at 3 and the interval at 10 minutes, failures at 0, 1 and 2 minutes
        // report at the third. A failure at 5 minutes is silent, and one at 12 minutes reports
        // again.
        if (_lastReport != null && now - _lastReport.Value < ReportInterval) return false;
        // Only reported failures move the interval anchor.
        _lastReport = now;
        return true;
    }

    /// <summary>Clears the failure streak.</summary>
    public void RecordSuccess()
    {
        // Resetting everything, including _lastReport, means a new streak reports as soon as it
        // reaches the threshold again.
        Attempts = 0;
        LastError = null;
        FailingSince = null;
        _lastReport = null;
    }
}
