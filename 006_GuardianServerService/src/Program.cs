using System.IO.Pipes;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Guardian.Core.Clients.GaldaTroApiClient;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.AssemblyPath;
using Guardian.Core.Helpers.Directory;
using Guardian.Core.Helpers.File;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Jobs;
using Guardian.Core.Logging;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Guardian.EfCore.Context;
using Guardian.EfCore.Repositories;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Database;
using Guardian.Server.Service.Ingest;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Mapping;
using Guardian.Server.Service.Models.TaskManager;
using Guardian.Server.Service.Processors;
using Guardian.Server.Service.Processors.Interfaces;
using Guardian.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl;
using Serilog;

namespace Guardian.Server.Service;

public static class Program
{
    /// <summary>The Windows service name; the console checks the service under this name.</summary>
    public const string ServiceName = "SelroRioEndpointServer";

    public static async Task Main(string[] args)
    {
        await using WebApplication app = BuildHost(args);
        await app.RunAsync();
    }

    /// <summary>
    /// Builds the server: the client API on TCP (Server:Address, all addresses; Server:ClientPort,
    /// 8016), the console API on the named pipe Server:AdminPipe (guardian-admin; on Linux the Unix
    /// socket where .NET's pipe client looks), the database bootstrap, the scheduler and the UDP
    /// discovery answer (Server:Address; Server:DiscoveryPort, 8015).
    /// </summary>
    public static WebApplication BuildHost(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // The controllers are found in this assembly also when another one (a test) starts it.
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        IConfiguration config = builder.Configuration;

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .WriteTo.Console(outputTemplate: LogLineTemplate.Text, formatProvider: LogLineTemplate.FormatProvider)
            .WriteTo.File(Path.Combine(new PathHelper(new AssemblyPath()).GetResourcePath(FolderStructure.LogsFolder), "server-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: LogLineTemplate.Text, formatProvider: LogLineTemplate.FormatProvider)
            .CreateLogger();
        builder.Services.AddSerilog();
        builder.Host.UseWindowsService(options => options.ServiceName = ServiceName);

        IPAddress address = IPAddress.Parse(config.GetValue("Server:Address", "0.0.0.0")!);
        int clientPort = config.GetValue("Server:ClientPort", 8016);
        string adminPipe = config.GetValue("Server:AdminPipe", "guardian-admin")!;
        string adminSocket = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + adminPipe);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(address, clientPort);
            if (OperatingSystem.IsWindows())
            {
                kestrel.ListenNamedPipe(adminPipe);
            }
            else
            {
                File.Delete(adminSocket);
                kestrel.ListenUnixSocket(adminSocket);
            }
        });
        if (OperatingSystem.IsWindows())
        {
            builder.WebHost.UseNamedPipes(pipes => pipes.PipeSecurity = AdministratorsOnly());
        }

        IServiceCollection services = builder.Services;
        AddStores(services, config);
        services.AddSingleton<DbConnectionResolver>();
        services.AddGuardianContexts(sp => sp.GetRequiredService<DbConnectionResolver>().Resolve());
        services.AddSingleton<IServerLogRepository, ServerLogRepository>();
        services.AddSingleton<IServerSettingsRepository, ServerSettingsRepository>();
        services.AddSingleton<IClientInfoRepository, ClientInfoRepository>();
        services.AddSingleton<IEsetManifestRepository, EsetManifestRepository>();
        services.AddSingleton<IGeneralRepository, GeneralRepository>();
        services.AddSingleton<IAwarenessRepository, AwarenessRepository>();
        services.AddSingleton<IAcknowledgementRepository, AcknowledgementRepository>();

        services.AddSingleton<IWritableOptions<CredentialOptions>>(sp =>
            new SecretWritableOptions<CredentialOptions>(sp.GetRequiredService<ISecretStore>(), "Credentials"));
        services.AddSingleton<IGaldaTroApiClient, GaldaTroApiClient>();
        services.AddSingleton<IAssemblyPath, AssemblyPath>();
        services.AddSingleton<IPathHelper, PathHelper>();
        services.AddSingleton<IFileHelper, FileHelper>();
        services.AddSingleton<IDirectoryHelper, DirectoryHelper>();
        services.AddSingleton<ICryptoHelper, CryptoHelper>();
        services.AddSingleton<ServerMappers>();

        // The scheduled tasks that reach the portal, the network scan and the news, and the task
        // manager over all scheduled tasks.
        services.AddSingleton<PortalCalls>();
        services.AddSingleton<INewsProcessor, NewsProcessor>();
        services.AddSingleton<INetworkScanProcessor, NetworkScanProcessor>();
        services.AddSingleton<IClientInfoServerProcessor, ClientInfoServerProcessor>();
        services.AddSingleton<ILogcollectorProcessor, LogcollectorProcessor>();
        services.AddSingleton<IServerLogProcessor, ServerLogProcessor>();
        services.AddSingleton<ILicenseProcessor, LicenseProcessor>();
        services.AddSingleton<ISettingsProcessor, SettingsProcessor>();
        services.AddSingleton<IEsetXmlProcessor, EsetXmlProcessor>();
        services.AddSingleton<IAwarenessProcessor, AwarenessProcessor>();
        services.AddServerTask<INetworkScanProcessor>(TaskEnum.NetworkScan, (p, ct) => p.ScanNetwork(ct));
        services.AddServerTask<IClientInfoServerProcessor>(TaskEnum.SendClientInfo, (p, _) => p.SendClientInfo());
        services.AddServerTask<ILogcollectorProcessor>(TaskEnum.SendLogcollector, (p, _) => p.SendLogcollector());
        services.AddServerTask<IServerLogProcessor>(TaskEnum.SendLogs, (p, _) => p.SendLogs());
        services.AddServerTask<ILicenseProcessor>(TaskEnum.DownloadLicenses, (p, _) => p.DownloadLicenses());
        services.AddServerTask<ISettingsProcessor>(TaskEnum.SyncSettings, (p, _) => p.SyncSettings());
        services.AddServerTask<ISettingsProcessor>(TaskEnum.GetSettings, (p, _) => p.GetSettings());
        services.AddServerTask<IEsetXmlProcessor>(TaskEnum.SyncEsetXml, (p, _) => p.SyncEsetXml());
        // The server settings hold no interval for the awareness download: daily.
        services.AddServerTask<IAwarenessProcessor>(TaskEnum.DownloadAwarenessData, (p, _) => p.DownloadAwarenessData(), 86400);
        services.AddSingleton<ITaskManagerProcessor, TaskManagerProcessor>();

        services.AddSingleton<DbReadyState>();
        services.AddHostedService<DbBootstrapHostedService>();
        services.AddSingleton<LogIngestQueue>();
        services.AddHostedService(sp => sp.GetRequiredService<LogIngestQueue>());

        services.AddScoped<IInsightProcessor, InsightProcessor>();
        services.AddScoped<IEsetProtectProcessor, EsetProtectProcessor>();

        services.AddSingleton<IEsetUpdateProcessor, EsetUpdatesProcessor>();
        services.AddServerTask<IEsetUpdateProcessor>(TaskEnum.EsetUpdate, (p, _) => p.DownloadUpdatesAsync());
        services.AddServerTask<IEsetUpdateProcessor>(TaskEnum.CheckWeeklyUpdatesByDatabase, (p, _) => p.CheckWeeklyUpdatesAsync(byDatabase: true));
        services.AddServerTask<IEsetUpdateProcessor>(TaskEnum.CheckWeeklyUpdatesByApi, (p, _) => p.CheckWeeklyUpdatesAsync(byDatabase: false));

        services.AddSingleton<ISchedulerFactory>(new StdSchedulerFactory(new System.Collections.Specialized.NameValueCollection
        {
            // A name of its own, so hosts built in one process never share a scheduler.
            ["quartz.scheduler.instanceName"] = "GuardianServer-" + Guid.NewGuid().ToString("N"),
            ["quartz.threadPool.maxConcurrency"] = "4",
        }));
        services.AddSingleton<JobFactory>();
        services.AddTransient<TaskJob>();
        services.AddSingleton<ServerScheduler>();
        services.AddHostedService<ServerService>();

        services.AddControllers().AddJsonOptions(json =>
        {
            foreach (var converter in JsonDefaults.CaseInsensitive.Converters)
                json.JsonSerializerOptions.Converters.Add(converter);
        });

        WebApplication app = builder.Build();

        // Until the database is migrated, every request is answered 503 and asked to come back.
        DbReadyState ready = app.Services.GetRequiredService<DbReadyState>();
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
        app.MapControllers();

        if (!OperatingSystem.IsWindows())
        {
            // Only the service's own user reaches the console API, as the pipe's ACL admits only
            // administrators on Windows.
            app.Lifetime.ApplicationStarted.Register(() =>
                File.SetUnixFileMode(adminSocket, UnixFileMode.UserRead | UnixFileMode.UserWrite));
        }
        return app;
    }

    /// <summary>
    /// The registry stores and the endpoint product on Windows; on Linux their stand-ins from
    /// stubs/, kept in Server:StoreFolder (the program's folder by default).
    /// </summary>
    private static void AddStores(IServiceCollection services, IConfiguration config)
    {
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigStore, RegistryConfigStore>();
            services.AddSingleton<ISecretStore, RegistryDpapiSecretStore>();
            services.AddSingleton<IEsetInformation>(new EsetInformation());
            return;
        }

        string folder = config.GetValue("Server:StoreFolder", AppContext.BaseDirectory)!;
        services.AddSingleton<IConfigStore>(new FileConfigStore(Path.Combine(folder, "config.json")));
        services.AddSingleton<ISecretStore>(new FileSecretStore(Path.Combine(folder, "secrets.json")));
        services.AddSingleton<IEsetInformation>(new EndpointProductStandIn(Path.Combine(folder, "endpoint-product")));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static PipeSecurity AdministratorsOnly()
    {
        PipeSecurity security = new();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        return security;
    }

    internal static string Version => typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(Program).Assembly.GetName().Version!.ToString();
}
