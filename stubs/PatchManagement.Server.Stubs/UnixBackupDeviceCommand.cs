// Stand-in for the Windows side of the --backup-* switches (014 BackupDeviceCommand.RunOnWindows: an
// elevated administrator or SYSTEM, the installed appsettings.json, the audit under the Windows
// account in the DPAPI-protected auth folder) on Linux: root only (uid 0), the settings from
// appsettings.json, the environment and the other arguments (--ConnectionStrings:Default=...,
// --Server:StoreFolder=...), the audit in <Server:StoreFolder>/auth under the user's name.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Core.Auth;
using Patch.Management.EFCore.Backup;
using Patch.Management.Server.Backup;
using Patch.Management.Server.Backup.Admin;

namespace PatchManagement.Server.Stubs;

public static class UnixBackupDeviceCommand
{
    public static int Run(string[] args, TextWriter output, TextWriter error)
    {
        if (!Environment.IsPrivilegedProcess)
        {
            error.WriteLine("Run this as root on the PM server.");
            return BackupDeviceCommand.ExitNotElevated;
        }

        // The switch and its ids are the command; the other arguments are settings.
        var settings = args.Where(a => a.StartsWith("--", StringComparison.Ordinal) && a.Contains('=')).ToArray();
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false)
            .AddEnvironmentVariables()
            .AddCommandLine(settings)
            .Build();
        var services = new ServiceCollection();
        services.AddBackupDbContext(configuration);
        using var provider = services.BuildServiceProvider();

        var security = new OwnerOnlyFolderSecurity();
        var auth = new AuthFolder(security, new PlainSecretProtector(),
            Path.Combine(configuration["Server:StoreFolder"] ?? AppContext.BaseDirectory, "auth"));
        var log = new BackupAuditLog(auth.Root, security, auth, TimeProvider.System, NullLogger.Instance, null);
        return BackupDeviceCommand.RunAsync(args, new BackupDeviceRepository(provider), TimeProvider.System, output, error,
            CancellationToken.None, new BackupSwitchAudit(log, null, Environment.UserName, error)).GetAwaiter().GetResult();
    }
}
