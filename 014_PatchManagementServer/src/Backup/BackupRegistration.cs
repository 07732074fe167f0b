using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Licensing;
using Patch.Management.Server.Backup.Admin;
using PatchManagement.Server.Stubs;

namespace Patch.Management.Server.Backup;

/// <summary>The backup module's switch (<c>BackupEnabled</c>, read at start); cloud replication has no
/// part in this server's start.</summary>
public sealed class BackupFeature(bool enabled) : IBackupFeature
{
    public bool Enabled { get; } = enabled;
    public bool CloudEnabled => false;

    public static BackupFeature Load(IBackupConfigStore store)
        => new(store.Read(BackupAdminContract.ConfigSpec("BackupEnabled")) is int v && v == 1);
}

public static class BackupRegistration
{
    /// <summary>
    /// The backup service: its settings (on Windows the PM Config registry key, else
    /// <c>&lt;store folder&gt;/backup-config.json</c>), the catalogue bootstrap, the store (folder
    /// <c>Backup:StoreFolder</c>; off Windows by default <c>&lt;store folder&gt;/backup-store</c>), the device routes and their auth middleware (the routes are left out
    /// while the module is off), and the admin pipe (<c>Backup:AdminPipe</c>), which serves either way.
    /// </summary>
    public static IBackupFeature AddBackupService(this IServiceCollection services, IConfiguration config, string storeFolder)
    {
        IBackupConfigStore store = OperatingSystem.IsWindows()
            ? new RegistryBackupConfigStore()
            : new FileBackupConfigStore(Path.Combine(storeFolder, "backup-config.json"));
        var feature = BackupFeature.Load(store);
        services.AddSingleton(store);
        services.AddSingleton<IBackupFeature>(feature);
        services.AddSingleton(BackupStoreSettings.Load(store));
        if (!feature.Enabled)
            services.AddControllers().ConfigureApplicationPartManager(m => m.FeatureProviders.Add(new BackupControllerExclusion()));
        services.TryAddSingleton<IPmLicense, PmLicense>();

        services.AddSingleton<BackupDbReadyState>();
        services.AddSingleton<IBackupSchemaMigrator, BackupSchemaMigrator>();
        services.AddSingleton<BackupServerState>();
        services.AddSingleton(new BackupStorePaths(config["Backup:StoreFolder"]
            ?? (OperatingSystem.IsWindows() ? null : Path.Combine(storeFolder, "backup-store"))));
        services.AddSingleton<BackupStoreGuard>();
        services.AddSingleton<BackupStoreKeyService>();
        services.AddSingleton<IBackupDisk, BackupDisk>();
        services.AddSingleton<IBackupCatalog, BackupCatalog>();
        services.AddSingleton<BackupStoreState>();
        services.AddSingleton<BackupStoreService>();
        services.AddSingleton<BackupCloudStatus>();
        services.AddHostedService<BackupDbBootstrapHostedService>();

        services.AddSingleton<IBackupDeviceRepository, BackupDeviceRepository>();
        services.AddSingleton<BackupServerIdentity>();
        services.AddSingleton<BackupEnrollmentService>();
        services.AddSingleton<BackupNonceCache>();
        services.AddSingleton<BackupIngestLimiter>();
        services.AddSingleton<BackupDeviceAuthMiddleware>();

        services.AddSingleton<BackupAdminConfig>();
        services.AddSingleton(sp => new BackupAuditLog(sp.GetRequiredService<AuthFolder>().Root,
            sp.GetRequiredService<IFolderSecurity>(), sp.GetRequiredService<AuthFolder>(), sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<ILogger<BackupAuditLog>>(), sp.GetService<IAuthEventSink>()));
        services.AddSingleton(sp => new BackupAdminActions(sp.GetRequiredService<IBackupDeviceRepository>(),
            sp.GetRequiredService<IBackupCatalog>(), sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<ILogger<BackupAdminActions>>()));
        services.AddSingleton<BackupAdminDispatcher>();
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IBackupServiceRestarter, WindowsServiceRestarter>();
            services.AddSingleton<IBackupAdminPipeHost, WindowsAdminPipeHost>();
        }
        else
        {
            services.AddSingleton<IBackupServiceRestarter, HostStopServiceRestarter>();
            services.AddSingleton<IBackupAdminPipeHost, UnixAdminPipeHost>();
        }
        services.AddHostedService(sp => new BackupAdminPipeServer(config["Backup:AdminPipe"] ?? BackupAdminPipeServer.DefaultPipeName,
            sp.GetRequiredService<IBackupAdminPipeHost>(), sp.GetRequiredService<BackupAdminDispatcher>(),
            sp.GetRequiredService<ILogger<BackupAdminPipeServer>>()));
        return feature;
    }
}
