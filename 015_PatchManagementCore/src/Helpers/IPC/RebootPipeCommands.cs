using System.Globalization;

namespace Patch.Management.Core.Helpers.IPC;

/// <summary>
/// The tray's answers to an administrator's restart request on the status pipe: "REBOOT_NOW", or
/// "REBOOT_POSTPONE:&lt;minutes&gt;".
/// </summary>
public static class RebootPipeCommands
{
    public const string Now = "REBOOT_NOW";
    public const string Postpone = "REBOOT_POSTPONE:";

    public static bool IsRebootRequest(string? request) =>
        request is not null && request.StartsWith("REBOOT_", StringComparison.Ordinal);

    /// <summary>
    /// The command (<see cref="Now"/> or <see cref="Postpone"/>) and the minutes a postpone asks for
    /// (0 for <see cref="Now"/>). Whether the minutes are allowed is the tracker's decision.
    /// </summary>
    public static bool TryParse(string? request, out string command, out int minutes)
    {
        command = "";
        minutes = 0;
        if (request == Now)
        {
            command = Now;
            return true;
        }
        if (request is null || !request.StartsWith(Postpone, StringComparison.Ordinal)) return false;
        var digits = request.Substring(Postpone.Length);
        if (digits.Length is 0 or > 5
            || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
        {
            minutes = 0;
            return false;
        }
        command = Postpone;
        return true;
    }
}
