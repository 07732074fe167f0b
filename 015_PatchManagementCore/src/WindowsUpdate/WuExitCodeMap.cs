using System.Globalization;
using Patch.Management.Core.Helpers;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>What a servicing run (DISM, an installer) ended in.</summary>
public sealed class WuInstallOutcome
{
    /// <summary>reconcile, pending_reboot, retry, blocked or failed.</summary>
    public string Outcome { get; init; } = string.Empty;

    public string? Reason { get; init; }

    /// <summary>True when the run counts against the attempt cap.</summary>
    public bool CountsAttempt { get; init; }

    /// <summary>The exit code as "0x" and eight hex digits; null when the process did not end on its own.</summary>
    public string? Code { get; init; }
}

/// <summary>Turns a servicing run's exit into an outcome through the exit-code rules.</summary>
public static class WuExitCodeMap
{
    /// <summary>The exit code in the rules' spelling, e.g. -2146498511 gives "0x800F0831".</summary>
    public static string Hex(int exitCode) => "0x" + unchecked((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);

    /// <summary>
    /// The signed rules of the line come first, then the defaults. A process that did not start
    /// fails with start_failed; a run that timed out, or whose code no rule names, is a retry while
    /// servicing is busy, else a failure with <paramref name="fallbackReason"/> that counts an attempt.
    /// </summary>
    public static WuInstallOutcome Interpret(ProcessOutcome outcome, IReadOnlyList<WuExitCodeRule>? rules,
        IReadOnlyList<WuExitCodeRule> defaults, string fallbackReason, bool servicingBusy)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        if (outcome.StartFailed)
            return new WuInstallOutcome { Outcome = "failed", Reason = "start_failed" };
        if (outcome.TimedOut)
            return servicingBusy
                ? new WuInstallOutcome { Outcome = "retry", Reason = "wu_busy" }
                : new WuInstallOutcome { Outcome = "failed", Reason = "timeout", CountsAttempt = true };

        var code = Hex(outcome.ExitCode);
        var rule = Find(rules, code) ?? Find(defaults, code);
        if (rule is not null)
            return new WuInstallOutcome { Outcome = rule.Outcome, Reason = rule.Reason, CountsAttempt = rule.CountsAttempt, Code = code };
        return servicingBusy
            ? new WuInstallOutcome { Outcome = "retry", Reason = "wu_busy", Code = code }
            : new WuInstallOutcome { Outcome = "failed", Reason = fallbackReason, CountsAttempt = true, Code = code };
    }

    private static WuExitCodeRule? Find(IReadOnlyList<WuExitCodeRule>? rules, string code) =>
        rules?.FirstOrDefault(r => r is not null && string.Equals(r.Code, code, StringComparison.OrdinalIgnoreCase));
}
