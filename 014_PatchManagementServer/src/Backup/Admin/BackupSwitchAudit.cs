using System.IO;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>
/// Audits a backup switch. A failure to write a record does not stop the switch, it is reported on the
/// error stream instead.
/// </summary>
public sealed class BackupSwitchAudit
{
    private readonly BackupAuditLog _log;
    private readonly string? _sid;
    private readonly string? _name;
    private readonly TextWriter _error;

    public BackupSwitchAudit(BackupAuditLog log, string? sid, string? name, TextWriter error)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // Either value may be null, for example when the identity has no user SID; it is recorded
        // as null.
        _sid = sid;
        _name = name;
        // A null writer becomes TextWriter.Null, so warnings are discarded rather than throwing.
        _error = error ?? TextWriter.Null;
    }

    /// <summary>
    /// Builds the audit for the current Windows identity, so a switch is audited under the operator's
    /// identity.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static BackupSwitchAudit ForWindows(TextWriter error)
    {
        // The identity is disposed at the end of the method; its SID and name are copied out as
        // strings first.
        using var identity = WindowsIdentity.GetCurrent();
        var security = new WindowsFolderSecurity();
        var authFolder = new AuthFolder(security, new DpapiSecretProtector());
        var log = new BackupAuditLog(authFolder.Root, security, authFolder,
                                     TimeProvider.System, NullLogger.Instance, null);
        return new BackupSwitchAudit(log, identity.User?.Value, identity.Name, error);
    }

    /// <summary>
    /// Checks the log is writable before the switch does anything: an administrator action is never run
    /// unaudited. <c>false</c> when the log cannot be written, with the reason already on the error stream.
    /// </summary>
    public bool CanRecord()
    {
        try
        {
            _log.CheckWritable();
            return true;
        }
        catch (BackupAuditUnavailableException e)
        {
            // Only BackupAuditUnavailableException means "not writable"; other exceptions from
            // CheckWritable propagate rather than returning false.
            _error.WriteLine(e.Message + " The switch did nothing: an administrator action is never run "
                + "unaudited. Repair the log (Patch.Management.Server.exe runs as an elevated administrator; "
                + "the folder backup-audit must be SYSTEM and Administrators only) and "
                + "run the switch again.");
            return false;
        }
    }

    /// <summary>Records the switch; a log that cannot be written is reported, the switch proceeds.</summary>
    public void Record(string action, string target, string result, string? detail = null)
    {
        try
        {
            // The source is always "switch", and the operator SID and name are the ones captured
            // at construction, so every record from one instance carries the same identity.
            _log.Append(new BackupAuditRecord(_sid, _name,
                "switch", action, target, null, result, detail));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IOException and UnauthorizedAccessException are reported and swallowed here;
            // any other exception from Append propagates to the caller.
            _error.WriteLine($"Warning: the backup audit log was not written ({e.Message}).");
        }
    }
}
