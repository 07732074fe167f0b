using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Patch.Management.Client.Jobs;
using Patch.Management.Client.Pipes;
using Patch.Management.Client.Processors;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Client.Processors.Service;
using Patch.Management.Client.Stubs;
using Patch.Management.Client.Timing;
using Patch.Management.Client.WindowsUpdate;
using PatchManagement.Server.Stubs;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.Directory;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Helpers.Os;
using Patch.Management.Core.Helpers.Path;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Helpers.Security.Authenticode;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Helpers.Security.Hash;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Models;
using Patch.Management.Core.Servicing;
using Patch.Management.Core.Templates;
using Quartz;

namespace Patch.Management.Client;

public static class Program
{
    /// <summary>The Windows service name.</summary>
    public const string ServiceName = "AlbetroPatchManagementClient";

    public static async Task Main(string[] args)
    {
        using var host = BuildHost(args);
        await host.RunAsync();
    }

    /// <summary>
    /// Builds the client service: its files in Client:InstallFolder (the program's folder by default),
    /// the server link (pin, cache, discovery on Client:DiscoveryAddress, the LAN port Client:ServerPort),
    /// the package processors, the scheduler with its jobs, and the tray. Off Windows the host facilities
    /// are the stand-ins of stubs/, kept in Client:StoreFolder (the install folder by default).
    /// </summary>
    public static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        IConfiguration config = builder.Configuration;
        var installFolder = config.GetValue("Client:InstallFolder", AppContext.BaseDirectory)!;
        var services = builder.Services;
        services.AddWindowsService(o => o.ServiceName = ServiceName);
        services.Configure<AppSettings>(config.GetSection("AppSettings"));
        services.AddSingleton(TimeProvider.System);
        services.AddHttpClient();

        AddHostFacilities(services, config, installFolder);
        services.AddSingleton<IAssemblyPathHelper>(new InstallFolder(installFolder));
        services.AddSingleton<IPathHelper, PathHelper>();
        services.AddSingleton<IFileHelper, FileHelper>();
        services.AddSingleton<IDirectoryHelper, DirectoryHelper>();
        services.AddSingleton<ICryptoHelper, CryptoHelper>();
        services.AddSingleton<ITemplateExpander, TemplateExpander>();
        services.AddSingleton<IServicingGate, ServicingGate>();
        services.AddSingleton<IInstallerActivity, InstallerActivity>();
        services.AddSingleton<IInstallFolderGuard, InstallFolderGuard>();
        services.AddSingleton<IHttpClientService>(sp => new HttpClientService(sp.GetRequiredService<IHttpClientFactory>().CreateClient()));

        // The server link: where the server is, how it is found, and the site's LAN keys.
        services.AddSingleton<IServerEndpointStore, RegistryServerEndpointStore>();
        services.AddSingleton<RegistryGuardianEndpoint>();
        services.AddSingleton<IGuardianServerAddress>(sp => sp.GetRequiredService<RegistryGuardianEndpoint>());
        services.AddSingleton<IGuardianProduct>(sp => sp.GetRequiredService<RegistryGuardianEndpoint>());
        services.AddSingleton<IServerEndpoint>(new ServerEndpoint(config.GetValue("Client:ServerPort", ServerEndpoint.DefaultPort)));
        services.AddSingleton<IDiscoveryTransport>(new UdpDiscoveryTransport(IPAddress.Parse(config.GetValue("Client:DiscoveryAddress", IPAddress.Broadcast.ToString())!)));
        services.AddSingleton<ServerContact>();
        services.AddSingleton<ServerDiscoveryState>();
        services.AddSingleton<LanClientState>();
        services.AddSingleton<IAuthEventSink>(NullAuthEventSink.Instance);
        services.AddSingleton<AuthFolder>(sp => new AuthFolder(sp.GetRequiredService<IFolderSecurity>(), sp.GetRequiredService<ISecretProtector>(),
            OperatingSystem.IsWindows() ? null : Path.Combine(StoreFolder(config, installFolder), "auth")));
        services.AddSingleton<ILanKeyStore, LanKeyStore>();
        services.AddSingleton<IServerApiClient, ServerApiClient>();

        // The package sync.
        services.AddSingleton<IPackageFileSyncClient, PackageFileSyncClient>();
        services.AddSingleton<IPackageActivityStore, PackageActivityStore>();
        services.AddSingleton<IStatusOutbox, StatusOutbox>();
        services.AddSingleton<IClientEligibility, OsClientEligibility>();
        services.AddSingleton<IClientSyncFilesProcessor, ClientSyncFilesProcessor>();

        WuStart.AddWu(services, config, installFolder);

        Backup.BackupStart.AddBackup(services, config, installFolder);
        services.AddSingleton<IJobKicks, SchedulerJobKicks>();
        var packages = ClientTimings.Packages(config.GetValue("AppSettings:ClientSettings:SyncFilesJobsInterval", 0));
        services.AddQuartz(q =>
        {
            // A name of its own, so hosts built in one process never share a scheduler.
            q.SchedulerName = "PmClient-" + Guid.NewGuid().ToString("N");
            q.UseDefaultThreadPool(pool => pool.MaxConcurrency = 4);
            q.AddJob<PackageSyncJob>(ClientTimings.PackageSyncJob, job => job.StoreDurably());
            q.AddTrigger(t => t.ForJob(ClientTimings.PackageSyncJob).StartNow().WithSimpleSchedule(s => s.WithInterval(packages).RepeatForever()));
            Backup.BackupStart.AddJobs(q);
            q.AddJob<SystemTrayJob>(ClientTimings.SystemTrayJob, job => job.StoreDurably());
            q.AddTrigger(t => t.ForJob(ClientTimings.SystemTrayJob).StartAt(DateTimeOffset.UtcNow + ClientTimings.SystemTray)
                .WithSimpleSchedule(s => s.WithInterval(ClientTimings.SystemTray).RepeatForever()));
            WuStart.AddJobs(q);
        });
        services.AddHostedService<ClientService>();
        services.AddHostedService<ClientStatusPipeService>();

        return builder.Build();
    }

    /// <summary>The registry, Authenticode, folder ACLs, DPAPI, program and service starts and the user session on Windows; their stand-ins elsewhere.</summary>
    private static void AddHostFacilities(IServiceCollection services, IConfiguration config, string installFolder)
    {
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IRegistryHelper, RegistryHelper>();
            services.AddSingleton<IAuthenticodeVerifier, AuthenticodeVerifier>();
            services.AddSingleton<IFolderSecurity, WindowsFolderSecurity>();
            services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
            services.AddSingleton<IStepProcessRunner, StepProcessRunner>();
            services.AddSingleton<IPipeCallerIdentity, PipeCallerIdentity>();
            services.AddSingleton<SystemTrayLauncher>();
            return;
        }

        var store = StoreFolder(config, installFolder);
        var registry = new FileRegistry(Path.Combine(store, "registry.json"));
        OsHelper.Registry = registry;
        services.AddSingleton<IRegistryHelper>(registry);
        services.AddSingleton<IAuthenticodeVerifier, NoAuthenticodeVerifier>();
        services.AddSingleton<IFolderSecurity, OwnerOnlyFolderSecurity>();
        services.AddSingleton<ISecretProtector, PlainSecretProtector>();
        services.AddSingleton<IStepProcessRunner>(new StepRunnerStandIn(store));
        services.AddSingleton<IPipeCallerIdentity, PipeCallerStandIn>();
        services.AddSingleton(sp => new SystemTrayLauncher(sp.GetRequiredService<IOptions<AppSettings>>(),
            sp.GetRequiredService<ILogger<SystemTrayLauncher>>(), sp.GetRequiredService<TimeProvider>(),
            UserSessionStandIn.HasActiveUserSession, UserSessionStandIn.StartProcessAsCurrentSession,
            UserSessionStandIn.IsRunning, File.Exists));
    }

    private static string StoreFolder(IConfiguration config, string installFolder) =>
        config.GetValue("Client:StoreFolder", installFolder)!;

    /// <summary>The folder the client keeps its files in (json/, data/).</summary>
    private sealed class InstallFolder(string folder) : IAssemblyPathHelper
    {
        public string GetAssemblyDirectoryPath() => folder;
    }
}
