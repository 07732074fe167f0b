using Patch.Management.Core.Helpers;

namespace Patch.Management.Client.WindowsUpdate;

public static class WuReAgentInfo
{
    /// <summary>
    /// The exact command output: a successful (exit 0), non-timed-out run with no truncation or
    /// unread data. Anything else → NULL (unknown), never a fabricated value.
    /// </summary>
    public static string? Output(ProcessOutcome outcome) =>
        outcome.StartFailed || outcome.TimedOut || outcome.ExitCode != 0 || outcome.OutputIncomplete
            ? null
            : outcome.StdoutTail;

    // Windows: "Windows RE Status:         Enabled" / "Windows RE location: ..."
    public static (bool? Enabled, string? Location) Parse(string? output)
    {
        // Blank output means unknown status, never disabled.
        if (string.IsNullOrWhiteSpace(output)) return (null, null);
        bool? enabled = null;
        string? location = null;
        // Splitting on '\n' leaves any '\r', which the Trim in ValueAfter removes.
        foreach (var raw in output.Split('\n'))
        {
            var line = raw;
            var statusValue = ValueAfter(line, "Windows RE status:");
            if (statusValue != null)
            {
                // Any status other than Enabled or Disabled leaves enabled unchanged, so an
                // earlier line's value or null stands.
                if (statusValue.Equals("Enabled", StringComparison.OrdinalIgnoreCase)) enabled = true;
                else if (statusValue.Equals("Disabled", StringComparison.OrdinalIgnoreCase)) enabled = false;
                // A status line is never also read as a location line.
                continue;
            }
            var locationValue = ValueAfter(line, "Windows RE location:");
            // The last non-empty location wins, cut to 260 characters.
            if (!string.IsNullOrEmpty(locationValue))
                location = locationValue.Length > 260 ? locationValue[..260] : locationValue;
        }
        return (enabled, location);
    }

    private static string? ValueAfter(string line, string label)
    {
        // Labels match anywhere in the line, ignoring case, so leading padding or a prefix does
        // not matter.
        var i = line.IndexOf(label, StringComparison.OrdinalIgnoreCase);
        return i < 0 ? null : line[(i + label.Length)..].Trim();
    }
}
