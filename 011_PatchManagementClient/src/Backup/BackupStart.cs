using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Client.Backup.Restore;
using Patch.Management.Client.Jobs;
using Patch.Management.Client.Stubs;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Licensing;
using Quartz;

namespace Patch.Management.Client.Backup;

/// <summary>
/// The backup's part of the client's start: the engine, the restores and the tray's BK_ commands, with
/// the index in Backup:Folder (<c>backup</c> in the install folder by default), and its three jobs.
/// Off Windows the file system, the host (its people from Backup:Accounts, <c>/etc/passwd</c> by default)
/// and the sessions are the stand-ins of stubs/.
/// </summary>
public static class BackupStart
{
    public static void AddBackup(IServiceCollection services, IConfiguration config, string installFolder)
    {
        var folder = config.GetValue("Backup:Folder", Path.Combine(installFolder, "backup"))!;
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IBackupFileSystem, WindowsBackupFileSystem>();
            services.AddSingleton<IBackupHost, WindowsBackupHost>();
            services.AddSingleton<IBackupSessionFinder, WindowsBackupSessionFinder>();
        }
        else
        {
            services.AddSingleton<IBackupFileSystem, BackupFileSystemStandIn>();
            services.AddSingleton<IBackupHost>(sp => new BackupHostStandIn(sp.GetRequiredService<IRegistryHelper>(),
                config.GetValue("Backup:Accounts", "/etc/passwd")!));
            services.AddSingleton<IBackupSessionFinder>(new BackupSessionStandIn());
        }
        // The licence in force: nothing is allowed until a verified document offers an entitlement.
        services.TryAddSingleton<IPmLicense, PmLicense>();
        services.AddSingleton(sp => new BackupIndexStore(folder, sp.GetRequiredService<IFolderSecurity>()));
        services.AddSingleton<IBackupStagingSpace, BackupStagingSpace>();
        services.AddSingleton<IBackupRestoreWriter, BackupProfileWriter>();
        services.AddSingleton(sp => new BackupMachineRootWriter(installFolder, sp.GetRequiredService<IFolderSecurity>(),
            sp.GetRequiredService<ILogger<BackupMachineRootWriter>>()));
        services.AddSingleton<BackupServerClient>();
        services.AddSingleton<BackupDeviceStore>();
        services.AddSingleton<BackupActivation>();
        services.AddSingleton<BackupEnrollment>();
        services.AddSingleton<BackupPolicyCheck>();
        services.AddSingleton<BackupLanThrottle>();
        services.AddSingleton<BackupReportOutbox>();
        services.AddSingleton<BackupFileReader>();
        services.AddSingleton<BackupDirectoryScanner>();
        services.AddSingleton<BackupUploadEngine>();
        services.AddSingleton<BackupChangeSender>();
        services.AddSingleton<BackupIndexReconciler>();
        services.AddSingleton<BackupCoordinator>();
        services.AddSingleton(sp => new BackupRestoreEngine(sp.GetRequiredService<BackupCoordinator>(), sp.GetRequiredService<BackupIndexStore>(),
            sp.GetRequiredService<BackupServerClient>(), sp.GetRequiredService<IBackupFileSystem>(), sp.GetRequiredService<IBackupHost>(),
            sp.GetRequiredService<IBackupRestoreWriter>(), sp.GetRequiredService<IBackupStagingSpace>(), sp.GetRequiredService<IFolderSecurity>(),
            sp.GetRequiredService<BackupLanThrottle>(), sp.GetService<IJobKicks>(), sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<BackupRestoreEngine>>(), sessions: sp.GetRequiredService<IBackupSessionFinder>(),
            machineWriter: sp.GetRequiredService<BackupMachineRootWriter>()));
        services.AddSingleton<BackupOperatorRestores>();
        services.AddSingleton<IBackupTrayCommands, BackupTrayCommands>();
    }

    public static void AddJobs(IServiceCollectionQuartzConfigurator q)
    {
        var now = DateTimeOffset.UtcNow;
        q.AddJob<BackupProbeJob>(ClientTimings.BackupProbeJob, job => job.StoreDurably());
        q.AddTrigger(t => t.ForJob(ClientTimings.BackupProbeJob).StartNow().WithSimpleSchedule(s => s.WithInterval(BackupProbeJob.Interval).RepeatForever()));
        q.AddJob<BackupRunJob>(ClientTimings.BackupRunJob, job => job.StoreDurably());
        q.AddTrigger(t => t.ForJob(ClientTimings.BackupRunJob).StartAt(now + TimeSpan.FromMinutes(1))
            .WithSimpleSchedule(s => s.WithInterval(BackupRunJob.Interval).RepeatForever()));
        q.AddJob<BackupRestoreJob>(ClientTimings.BackupRestoreJob, job => job.StoreDurably());
        q.AddTrigger(t => t.ForJob(ClientTimings.BackupRestoreJob).StartAt(now + TimeSpan.FromMinutes(2))
            .WithSimpleSchedule(s => s.WithInterval(BackupRestoreJob.Interval).RepeatForever()));
    }
}
