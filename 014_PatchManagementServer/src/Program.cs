using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.Core;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.Security.Authenticode;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Ingest;
using Patch.Management.Core.Jobs;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.EFCore.Backup;
using Patch.Management.EFCore.Context;
using Patch.Management.EFCore.Repositories;
using Patch.Management.EFCore.Repositories.Interface;
using Patch.Management.EFCore.Services;
using Patch.Management.EFCore.Services.Interface;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.Auth;
using Patch.Management.Server.Backup;
using Patch.Management.Server.Backup.Admin;
using Patch.Management.Server.Database;
using Patch.Management.Server.Jobs;
using Patch.Management.Server.Processors;
using Patch.Management.Server.Processors.Interface;
using Patch.Management.Server.WindowsUpdate;
using PatchManagement.Server.Stubs;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;

namespace Patch.Management.Server;

public static class Program
{
    /// <summary>The Windows service name (the restart command and the event source use it too).</summary>
    public const string ServiceName = "AlbetroPatchManagementServer";

    public static async Task Main(string[] args)
    {
        // The maintenance switches run instead of the service.
        if (OperatingSystem.IsWindows() && BackupServiceRestartCommand.Requested(args))
        {
            Environment.ExitCode = BackupServiceRestartCommand.RunOnWindows(args);
            return;
        }
        if (BackupDeviceCommand.Requested(args))
        {
            Environment.ExitCode = OperatingSystem.IsWindows()
                ? BackupDeviceCommand.RunOnWindows(args)
                : UnixBackupDeviceCommand.Run(args, Console.Out, Console.Error);
            return;
        }
        await using var app = BuildHost(args);
        await app.RunAsync();
    }

    /// <summary>
    /// Builds the server: the LAN API on TCP 8816 (the port the clients' endpoint names) and the UDP
    /// discovery answer on 8815, both on <c>Server:Address</c> (all addresses by default); the database
    /// bootstrap (503 until the database is ready); the client check-in ingest; the WU self-check; and
    /// the scheduler with its jobs.
    /// </summary>
    public static WebApplication BuildHost(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // The controllers are found in this assembly also when another one (a test) starts it.
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var config = builder.Configuration;
        builder.Host.UseWindowsService(options => options.ServiceName = ServiceName);
        PmEndpoints.Configure(config);

        var address = IPAddress.Parse(config.GetValue("Server:Address", "0.0.0.0")!);
        var storeFolder = config.GetValue("Server:StoreFolder", AppContext.BaseDirectory)!;
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, ServerEndpoint.DefaultPort));

        var services = builder.Services;
        services.AddSingleton(TimeProvider.System);
        AddHostFacilities(services, config, storeFolder);

        services.AddPatchManagementDbContext(config, storeFolder);
        services.AddWuDbContext(config);
        services.AddBackupDbContext(config);
        services.AddSingleton<IPackagesRepository, PackagesRepository>();
        services.AddSingleton<IPackagesService, PackagesService>();
        services.AddSingleton<IClientHistoryRepository, ClientHistoryRepository>();
        services.AddSingleton<IClientHistoryService, ClientHistoryService>();
        services.AddSingleton<ISettingsRepository, SettingsRepository>();
        services.AddSingleton<IClientdataRepository, ClientdataRepository>();
        services.AddSingleton<DbReadyState>();
        services.AddSingleton<WuDbReadyState>();
        services.AddSingleton<IWuSchemaMigrator, WuSchemaMigrator>();
        services.AddHostedService<DbBootstrapHostedService>();

        // The backup service: device routes, store, admin pipe.
        var backup = services.AddBackupService(config, storeFolder);

        // The WU capability (and backup's while the module is on), less what the checks suppress.
        services.AddSingleton<ICapabilityProvider>(new CapabilityProvider(
            backup.Enabled ? [PmCapabilities.WuInventory, PmCapabilities.Backup] : [PmCapabilities.WuInventory]));
        services.AddSingleton<WuAgentSelfCheck>();
        services.AddHostedService<WuAgentSelfCheckStartup>();

        // The platform, for the jobs that reach it.
        services.AddHttpClient<IHttpClientService, HttpClientService>();
        services.AddSingleton<ICredentialsHelper, CredentialsHelper>();
        services.AddSingleton<IPmBackends, PmBackends>();

        // Client check-ins: queued by the LAN API, stored in batches.
        services.AddSingleton<IIngestQueue<ClientData>, IngestQueue<ClientData>>();
        services.AddSingleton<ClientDataUploadState>();
        services.AddScoped<IClientDataProcessor, ClientDataProcessor>();
        services.AddSingleton<IJobKicks, SchedulerJobKicks>();
        services.AddHostedService<ClientDataIngestService>();

        // The LAN API and discovery.
        services.AddSingleton<LanNonceCache>();
        services.AddSingleton<ILanKeyStore, LanKeyStore>();
        services.AddSingleton<AuthStateFile>();
        services.AddSingleton(new PackageFileStore(Path.Combine(storeFolder, "data")));
        services.AddSingleton<IUdpServerProcessor>(sp => new UdpServerProcessor(
            new IPEndPoint(address, UdpServerProcessor.Port), config["Server:Product"], sp.GetRequiredService<ILanKeyStore>(),
            sp.GetRequiredService<TimeProvider>(), sp.GetRequiredService<ILogger<UdpServerProcessor>>()));
        services.AddSingleton<IProgramDataFolderGuard, ProgramDataFolderGuard>();
        // The wire's models leave any part out; a non-nullable reference is no required field.
        services.AddControllers(mvc =>
        {
            mvc.Filters.Add<WuResponseHeadersFilter>();
            mvc.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
        });

        services.AddSingleton<ISchedulerFactory>(new StdSchedulerFactory(new System.Collections.Specialized.NameValueCollection
        {
            // A name of its own, so hosts built in one process never share a scheduler.
            ["quartz.scheduler.instanceName"] = "PmServer-" + Guid.NewGuid().ToString("N"),
            ["quartz.threadPool.maxConcurrency"] = "4",
        }));
        services.AddSingleton<IJobFactory, ServerJobFactory>();
        services.AddSingleton<IServerScheduler, ServerScheduler>();
        services.AddCloudJobs(storeFolder);
        services.AddHostedService<ServerService>();

        var app = builder.Build();
        app.UseRouting();
        // Until the database is migrated, every request is answered 503 and asked to come back.
        var ready = app.Services.GetRequiredService<DbReadyState>();
        app.Use(async (context, next) =>
        {
            if (!ready.IsReady)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                context.Response.Headers.RetryAfter = "5";
                return;
            }
            await next(context);
        });
        app.UseMiddleware<LanAuthMiddleware>();
        app.UseMiddleware<BackupDeviceAuthMiddleware>();
        app.MapControllers();
        return app;
    }

    /// <summary>
    /// Windows' folder ACLs, DPAPI, Authenticode, event log and PostgreSQL service; off Windows their
    /// stand-ins from stubs/, the protected folder kept in <c>Server:StoreFolder</c>/auth.
    /// </summary>
    private static void AddHostFacilities(IServiceCollection services, IConfiguration config, string storeFolder)
    {
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IFolderSecurity, WindowsFolderSecurity>();
            services.AddSingleton<AuthFolder>(sp => new AuthFolder(sp.GetRequiredService<IFolderSecurity>(), new DpapiSecretProtector()));
            services.AddSingleton<IAuthenticodeVerifier, AuthenticodeVerifier>();
            services.AddSingleton<IAuthEventSink, EventLogAuthEventSink>();
            services.AddSingleton<PostgresBootstrapper>();
            return;
        }

        services.AddSingleton<IFolderSecurity, OwnerOnlyFolderSecurity>();
        services.AddSingleton<AuthFolder>(sp => new AuthFolder(sp.GetRequiredService<IFolderSecurity>(), new PlainSecretProtector(),
            Path.Combine(storeFolder, "auth")));
        services.AddSingleton<IAuthenticodeVerifier, NoAuthenticodeVerifier>();
        services.AddSingleton<IAuthEventSink, LogAuthEventSink>();
        services.AddSingleton(sp => new PostgresStandIn(DbProviderConfig.ResolvePostgresConnectionString(config),
            sp.GetRequiredService<ILogger<PostgresStandIn>>()));
    }
}
