namespace Patch.Management.Core.Helpers.IPC;

/// <summary>The client service's answer to a reboot command.</summary>
public class RebootCommandResponse
{
    public bool Ok { get; set; }
    /// <summary>"ok", or why the command was refused (e.g. "not_allowed", "no_request", "postpone_limit").</summary>
    public string? Code { get; set; }
    /// <summary>When the restart happens: now, or the new due time of a postpone.</summary>
    public DateTimeOffset? AtUtc { get; set; }

    public static RebootCommandResponse Refused(string code) => new() { Ok = false, Code = code };
}
