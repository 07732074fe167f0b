using Patch.Management.Core.Backup;
using Patch.Management.Core.Timing;

namespace Patch.Management.BackupConsole.Pipes;

/// <summary>
/// One admin pipe request as its bytes (a <see cref="BackupAdminRequest"/> in <see cref="BackupJson"/>),
/// or why it was not built; a request that is not built is never sent.
/// </summary>
public sealed record AdminRequest(byte[]? Bytes, string? Error)
{
    public bool Ok => Error is null;
}

// Builder and checker of the admin pipe requests of the Backup module, the
// counterpart of TrayRequests: the values are checked as the server checks
// them, so a request the server would refuse as malformed is not sent.
public static class AdminRequests
{
    /// <summary>The longest reason the server keeps with an action.</summary>
    public const int MaxReason = 500;

    public static AdminRequest Devices() => Build(new BackupAdminRequest { Op = "devices" });

    public static AdminRequest Holds() => Build(new BackupAdminRequest { Op = "holds" });

    public static AdminRequest Config() => Build(new BackupAdminRequest { Op = "config" });

    /// <summary>The newest records of the server's backup audit log.</summary>
    public static AdminRequest Audit() => Build(new BackupAdminRequest { Op = "audit" });

    public static AdminRequest Approve(string deviceId, string? reason) => Device("approve", deviceId, reason);

    public static AdminRequest Revoke(string deviceId, string? reason) => Device("revoke", deviceId, reason);

    /// <summary>The pending device takes over the identity of <paramref name="oldDeviceId"/> (a reinstalled PC).</summary>
    public static AdminRequest Adopt(string pendingDeviceId, string oldDeviceId, string? reason) =>
        BackupObjectKey.IsUuid(oldDeviceId)
            ? Device("adopt", pendingDeviceId, reason, r => r.OtherId = oldDeviceId)
            : Refused("The device to adopt into is not valid.");

    /// <summary>Releases (applies the held deletions) or rejects (keeps the files) one hold.</summary>
    public static AdminRequest DecideHold(string holdId, bool release, string? reason) =>
        !BackupObjectKey.IsUuid(holdId)
            ? Refused("The hold is not valid.")
            : Reasoned(new BackupAdminRequest { Op = release ? "hold_release" : "hold_reject", HoldId = holdId }, reason);

    /// <summary>
    /// Stores one setting: <paramref name="number"/> for a flag or number, <paramref name="text"/> for a
    /// window, neither to put the default back. Checked against the setting's kind and range.
    /// </summary>
    public static AdminRequest ConfigSet(string name, long? number, string? text, string? reason)
    {
        var spec = BackupAdminContract.ConfigValues.FirstOrDefault(s => s.Name == name);
        if (spec is null)
            return Refused("Not a backup setting: " + name + ".");
        if (spec.Kind == BackupAdminContract.Window)
        {
            if (number is not null || (text is not null && !(TransferWindow.TryParseRange(text, out var from, out var to) && from != to)))
                return Refused("The window has the wrong form. Use HH:mm-HH:mm with two different times.");
        }
        else if (text is not null || number < spec.Min || number > spec.Max)
        {
            return Refused(spec.Kind == BackupAdminContract.Flag
                ? "The setting is on (1) or off (0)."
                : "The value is not in its range (" + spec.Min + " to " + spec.Max + ").");
        }
        return Reasoned(new BackupAdminRequest { Op = "config_set", Name = name, Number = number, Text = text?.Trim() },
            reason);
    }

    /// <summary>Restarts the PM server service, which reads the settings at its start.</summary>
    public static AdminRequest Restart(string? reason) => Reasoned(new BackupAdminRequest { Op = "restart" }, reason);

    /// <summary>The device's backed-up folders.</summary>
    public static AdminRequest DeviceRoots(string deviceId) => Device("roots", deviceId, null);

    /// <summary>One page of a root's files, those after file <paramref name="after"/>, as the device route pages them.</summary>
    public static AdminRequest DeviceFiles(string deviceId, string rootId, long after) =>
        Root("files", deviceId, rootId, r => r.After = after);

    /// <summary>One page of a file's revisions, newest first (<paramref name="cursor"/> null: the first).</summary>
    public static AdminRequest FileRevisions(string deviceId, long fileId, string? cursor) =>
        Device("revisions", deviceId, null, r => (r.FileId, r.Cursor) = (fileId, cursor));

    /// <summary>One page of a root's deleted files.</summary>
    public static AdminRequest DeletedFiles(string deviceId, string rootId, string? cursor) =>
        Root("deleted", deviceId, rootId, r => r.Cursor = cursor);

    /// <summary>
    /// The device restores <paramref name="revisions"/> at its next contact, as a copy beside the file or in
    /// its place; the device shows the reason, so one is required.
    /// </summary>
    public static AdminRequest OperatorRestore(string deviceId, bool replace, IReadOnlyList<long> revisions, string? reason) =>
        CheckReason(reason, required: true) is { } problem
            ? Refused(problem)
            : Device("operator_restore", deviceId, reason, r => (r.Mode, r.Revisions) = (replace ? "replace" : "copy", [.. revisions]));

    /// <summary>
    /// What is wrong with a reason, or null when it can be sent: at most <see cref="MaxReason"/>
    /// characters that can be shown on one line; empty only where it is optional.
    /// </summary>
    public static string? CheckReason(string? text, bool required)
    {
        if (string.IsNullOrWhiteSpace(text))
            return required ? "A reason is required." : null;
        if (text.Length > MaxReason)
            return "The reason is longer than " + MaxReason + " characters.";
        return BackupPathRules.IsDisplayText(text, MaxReason)
            ? null
            : "The reason can hold no line breaks or control characters.";
    }

    private static AdminRequest Device(string op, string deviceId, string? reason,
        Action<BackupAdminRequest>? more = null)
    {
        if (!BackupObjectKey.IsUuid(deviceId))
            return Refused("The device is not valid.");
        var request = new BackupAdminRequest { Op = op, DeviceId = deviceId };
        more?.Invoke(request);
        return Reasoned(request, reason);
    }

    private static AdminRequest Root(string op, string deviceId, string rootId, Action<BackupAdminRequest> more) =>
        BackupObjectKey.IsUuid(rootId)
            ? Device(op, deviceId, null, r => { r.RootId = rootId; more(r); })
            : Refused("The folder is not valid.");

    private static AdminRequest Reasoned(BackupAdminRequest request, string? reason)
    {
        if (CheckReason(reason, required: false) is { } problem)
            return Refused(problem);
        request.Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();
        return Build(request);
    }

    private static AdminRequest Build(BackupAdminRequest request) => new(BackupJson.Serialize(request), null);

    private static AdminRequest Refused(string error) => new(null, error);
}
