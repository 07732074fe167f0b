namespace Patch.Management.Core.Helpers.IPC;

/// <summary>The client service's answer to a Windows Update tray command.</summary>
public class WuCommandResponse
{
    public bool Ok { get; set; }
    /// <summary>"ok", or why the command was refused (e.g. "invalid_request").</summary>
    public string? Code { get; set; }

    public static WuCommandResponse Refused(string code) => new() { Ok = false, Code = code };
}
