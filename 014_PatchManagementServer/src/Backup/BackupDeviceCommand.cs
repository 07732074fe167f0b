/*
 * Runs one device-maintenance switch from the command line and turns its outcome into a process
 * exit code. RunOnWindows checks that the caller is elevated, builds the backup database services
 * from appsettings.json and environment variables, then blocks on RunAsync. RunAsync finds the
 * first recognised switch, reads up to two ids after it, and calls a listing or one of the
 * approve, revoke or adopt actions. Each change is checked against the audit before it runs and
 * recorded after it returns. Exceptions other than cancellation end with ExitFailed.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Patch.Management.EFCore.Backup;
using Patch.Management.Server.Backup.Admin;

namespace Patch.Management.Server.Backup;

/// <summary>
/// Maintenance runs performed by the Windows service process itself
/// (<c>--backup-*</c> switches), from a terminal on that same host.
/// </summary>
/// <remarks>
/// No listener is opened, and failures are caught and reported with their own
/// exit code.
/// </remarks>
public static class BackupDeviceCommand
{
    public const string Devices = "--backup-devices";
    public const string Approve = "--backup-approve";
    public const string Revoke = "--backup-revoke";
    public const string Adopt = "--backup-adopt";

    public const int ExitOk = 0;
    public const int ExitUsage = 1;

    /// <summary>Nothing changed because nothing matched (wrong id or status).</summary>
    public const int ExitNotDone = 2;
    public const int ExitFailed = 3;
    public const int ExitNotElevated = 5;
    public const int ExitAuditUnavailable = 6;

    private static readonly string[] Switches = [Approve, Revoke, Devices, Adopt];

    /// <summary>
    /// Matching ignores case, so "--BACKUP-DEVICES" counts too; a null array gives false rather
    /// than throwing.
    /// </summary>
    public static bool Requested(string[] args) => args?.Any(a => Switches.Contains(a, StringComparer.OrdinalIgnoreCase)) == true;

    /// <summary>
    /// Builds the repository from the installed configuration and reports
    /// through the console. Needs an elevated administrator: this goes
    /// straight to SQL with the machine's own connection string, so it must
    /// not be something other OS accounts can drive.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static int RunOnWindows(string[] args)
    {
        // The identity is disposed once the check ends; the LocalSystem account passes without
        // being in the Administrators role.
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            if (!identity.IsSystem && !new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                Console.Error.WriteLine("Run this from an elevated administrator prompt on the PM server.");
                return ExitNotElevated;
            }

        // Environment variables are added after the JSON file, so a variable with the same key
        // overrides the file's value.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddEnvironmentVariables()
            .Build();

        var services = new ServiceCollection();
        services.AddBackupDbContext(configuration);
        // The provider is disposed when RunOnWindows returns, which happens only after RunAsync
        // has finished.
        using var provider = services.BuildServiceProvider();

        return RunAsync(args, new BackupDeviceRepository(provider), TimeProvider.System, Console.Out, Console.Error, CancellationToken.None,
            BackupSwitchAudit.ForWindows(Console.Error)).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Separated from argument parsing so it can be exercised directly.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, IBackupDeviceRepository devices, TimeProvider time,
        TextWriter output, TextWriter error, CancellationToken ct, BackupSwitchAudit audit = null)
    {
        var actions = new BackupAdminActions(devices, null, time, null);
        // Only the first matching switch counts; any later switch in args is ignored.
        var switchAt = Array.FindIndex(args, a => Switches.Contains(a, StringComparer.OrdinalIgnoreCase));
        // Lowercasing lets the case labels, which are the lowercase constants, match whatever
        // casing Requested accepted.
        var target = args[switchAt].ToLowerInvariant();
        // At most two values after the switch are kept, so in "--backup-approve A B C" only A and
        // B reach TryIds, and only A is used.
        var rest = args.Skip(switchAt + 1).Take(2).ToArray();

        try
        {
            switch (target)
            {
                case Devices:
                    var all = await devices.ListAsync(ct);
                    foreach (var d in all)
                    {
                        // One line per device: id, status, enrolled time, last-seen time or "-",
                        // the first 16 characters of the key thumbprint, and hostname, separated
                        // by two spaces.
                        output.WriteLine(string.Join("  ", d.device_id.ToString("D"), d.status,
                            Time(d.enrolled_at), d.last_seen_at.HasValue ? Time(d.last_seen_at.Value) : "-",
                            d.key_thumbprint.Substring(0, 16), d.hostname));
                    }
                    // The pending count matches status exactly, so only the lowercase "pending" is
                    // counted.
                    output.WriteLine($"{all.Count} device(s), {all.Count(d => d.status == "pending")} pending");
                    return ExitOk;

                case Approve:
                    if (!TryIds(rest, 1, out var pending, error)) return ExitUsage;
                    // The audit check runs before the action, so when the audit cannot record,
                    // nothing is changed and the exit code is 6.
                    if (audit is not null && !audit.CanRecord()) return ExitAuditUnavailable;
                    return Report(Audited(audit, "ADM_DEVICE_APPROVE", $"device {pending[0]:D}",
                        await actions.ApproveAsync(pending[0], ct)), $"approved {pending[0]:D}", "no pending device with that id", output, error);

                case Revoke:
                    if (!TryIds(rest, 1, out var victim, error)) return ExitUsage;
                    if (audit is not null && !audit.CanRecord()) return ExitAuditUnavailable;
                    return Report(Audited(audit, "ADM_DEVICE_REVOKE", $"device {victim[0]:D}",
                        await actions.RevokeAsync(victim[0], ct)), $"revoked {victim[0]:D}", "no device with that id that is not revoked", output, error);

                // Only the adopt switch can reach here, because target is always one of the four
                // switches. The first id is the pending device and the second is the device that
                // takes its key.
                default:
                    if (!TryIds(rest, 2, out var ids, error)) return ExitUsage;
                    if (audit is not null && !audit.CanRecord()) return ExitAuditUnavailable;
                    return Report(Audited(audit, "ADM_DEVICE_ADOPT",
                        $"pending device {ids[0]:D} into device {ids[1]:D}",
                        await actions.AdoptAsync(ids[0], ids[1], ct)), $"device {ids[1]:D} adopted the key of {ids[0]:D}",
                        "the first id must be a pending device and the second another device", output, error);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // If the action throws, Audited is never called, so a failed run leaves no audit
            // record.
            error.WriteLine($"{target} failed: {ex.GetType().Name}: {ex.Message}");
            return ExitFailed;
        }
    }

    /// <summary>
    /// Records the outcome of a switch and tells whether the change was
    /// accepted.
    /// </summary>
    private static bool Audited(BackupSwitchAudit audit, string action, string target, string code)
    {
        // The outcome is logged as "ok" only for "accepted"; any other code is logged unchanged.
        // The return value is true only for "accepted".
        audit?.Record(action, target, code == "accepted" ? "ok" : code, null);
        return code == "accepted";
    }

    private static bool TryIds(string[] values, int count, out Guid[] ids, TextWriter error)
    {
        ids = new Guid[count];
        for (var i = 0; i < count; i++)
        {
            // A missing value fails the same way as a malformed one, and no ids are returned in
            // either case.
            if (i >= values.Length || !Patch.Management.Core.Auth.PmAuthEncoding.IsUuid(values[i]))
            {
                error.WriteLine(count == 1
                    ? "Give one device id (a lowercase UUID)."
                    : "Give the pending device id, then the old device id (lowercase UUIDs).");
                return false;
            }
            // Format "D" is the 36-character hyphenated form, which the earlier IsUuid check has
            // already passed.
            ids[i] = Guid.ParseExact(values[i], "D");
        }
        return true;
    }

    private static int Report(bool done, string success, string failure, TextWriter output, TextWriter error)
    {
        if (done) output.WriteLine(success);
        else error.WriteLine(failure);
        // A refused change, such as an unknown id or the wrong status, gives exit code 2 rather
        // than 3, which is kept for exceptions.
        return done ? ExitOk : ExitNotDone;
    }

    /// <summary>
    /// SpecifyKind marks the value as UTC without converting it, so the stored clock time is
    /// printed as-is with a literal Z.
    /// </summary>
    private static string Time(DateTime value) => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        .ToString("yyyy-MM-dd HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Raised when a device key or id collides with a stored one.
/// </summary>
public sealed class BackupDeviceConflictException(Exception inner)
    : Exception("The backup device key or id is already stored.", inner);
