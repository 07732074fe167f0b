using Guardian.Client.Service.Caching;
using Guardian.Client.Service.Helpers;
using Guardian.Client.Service.Jobs;
using Guardian.Client.Service.Processors;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Client.Service.Processors.Services;
using Guardian.Core.Enums;
using Guardian.Core.ESETTools;
using Guardian.Core.Helpers.AssemblyPath;
using Guardian.Core.Helpers.ComputerFacts;
using Guardian.Core.Helpers.File;
using Guardian.Core.Helpers.LogcollectorFlags;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Jobs;
using Guardian.Core.Logging;
using Guardian.Core.Processors;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Guardian.EfCore.Context;
using Guardian.EfCore.Repositories;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Stubs;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quartz;
using Quartz.Impl;
using Serilog;

namespace Guardian.Client.Service;

public static class Program
{
    /// <summary>The Windows service name; the tray checks the service under this name.</summary>
    public const string ServiceName = "GaldaTroEndpointClient";
    public const string ServiceDescription = "Guardian client: reports the endpoint protection to the Guardian server and applies what it sends";

    /// <summary>How long the service controller's stop waits for the host to end.</summary>
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// On Windows, arguments are the service switches (install, start, status, ...); without any the
    /// program runs as the service. Elsewhere the arguments are settings (--Client:InstallFolder=...).
    /// </summary>
    public static async Task Main(string[] args)
    {
        if (args.Length > 0 && OperatingSystem.IsWindows())
        {
            new ServiceCommandProcessor(args, ServiceName, ServiceDescription, Environment.ProcessPath!, AppEnum.Client).Execute();
            return;
        }

        ClientServiceLifetime? lifetime = null;
        if (OperatingSystem.IsWindows())
        {
            lifetime = new ClientServiceLifetime(ServiceName);
            lifetime.Connect();
        }
        using IHost host = BuildHost(args, lifetime);
        lifetime?.Attach(host.Services.GetRequiredService<IHostApplicationLifetime>(), ShutdownTimeout);
        await host.RunAsync();
    }

    /// <summary>
    /// Builds the client service: its stores in Client:InstallFolder (the program's folder by
    /// default), the client databases, the server link, the processors and the scheduler. Off
    /// Windows the host facilities are the stand-ins of stubs/, kept in Client:StoreFolder (the
    /// install folder by default); Client:UsbDeviceFolder is where the USB stand-in reads the
    /// devices (/sys/bus/usb/devices).
    /// </summary>
    public static IHost BuildHost(string[] args, IHostLifetime? lifetime = null)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        IConfiguration config = builder.Configuration;
        string installFolder = config.GetValue("Client:InstallFolder", AppContext.BaseDirectory)!;
        var paths = new PathHelper(new InstallFolder(installFolder));

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Quartz", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.WithThreadId()
            .WriteTo.Console(outputTemplate: LogLineTemplate.Text, formatProvider: LogLineTemplate.FormatProvider)
            .WriteTo.File(Path.Combine(paths.GetResourcePath(FolderStructure.LogsFolder), "client-.log"),
                rollingInterval: RollingInterval.Day, shared: true,
                outputTemplate: LogLineTemplate.Text, formatProvider: LogLineTemplate.FormatProvider)
            .CreateLogger();
        IServiceCollection services = builder.Services;
        services.AddSerilog();
        if (lifetime is not null) services.AddSingleton(lifetime);

        AddHostFacilities(services, config, installFolder);
        services.AddSingleton<IAssemblyPath>(new InstallFolder(installFolder));
        services.AddSingleton<IPathHelper, PathHelper>();
        services.AddSingleton<IFileHelper, FileHelper>();
        services.AddSingleton<ICryptoHelper, CryptoHelper>();
        services.AddSingleton<ILogcollectorFlags, LogcollectorFlags>();
        services.AddSingleton<IServerEndpointStore>(sp =>
            new ServerEndpointStore(sp.GetRequiredService<IConfigStore>(), sp.GetRequiredService<IFileHelper>(), installFolder));
        services.AddSingleton<IServerApiClient, HttpServerApiClient>();
        services.AddSingleton<IClientFactsCache, ClientFactsCache>();
        services.AddSingleton<IWmiFactsHelper, WmiFactsHelper>();
        services.AddSingleton<IComputerFactsHelper, ComputerFactsHelper>();

        string databases = paths.GetResourcePath(FolderStructure.DatabasesFolder);
        services.AddDbContext<ClientSettingsContext>(o => o.UseSqlite($"Data Source={Path.Combine(databases, "ClientSettings.db")}"));
        services.AddDbContext<ClientLogContext>(o => o.UseSqlite($"Data Source={Path.Combine(databases, "ClientLog.db")}"));
        services.AddSingleton<IClientSettingsRepository, ClientSettingsRepository>();
        services.AddSingleton<IClientLogRepository, ClientLogRepository>();

        services.AddScoped<IServerPayloadApplier, ServerPayloadApplier>();
        services.AddScoped<IServerWireProcessor, ServerWireProcessor>();
        services.AddScoped<IClientEsetProtectProcessor, ClientEsetProtectProcessor>();
        services.AddScoped<IClientLogProcessor, ClientLogProcessor>();
        services.AddScoped<IClientInfoProcessor, ClientInfoProcessor>();
        services.AddScoped<IClientSettingsProcessor, ClientSettingsProcessor>();
        services.AddScoped<IClientEsetUpdateProcessor, ClientEsetUpdateProcessor>();
        services.AddScoped<IClientLicenseProcessor, ClientLicenseProcessor>();
        services.AddScoped<IClientEsetXmlProcessor, ClientEsetXmlProcessor>();
        services.AddScoped<IClientLogcollectorProcessor, ClientLogcollectorProcessor>();
        services.AddScoped<IClientApplicationLogProcessor, ClientApplicationLogProcessor>();
        services.AddScoped<IResearchProcessor, ResearchProcessor>();
        services.AddScoped<IClientSystemTrayProcessor, ClientSystemTrayProcessor>();

        services.AddSingleton<ISchedulerFactory>(new StdSchedulerFactory(new System.Collections.Specialized.NameValueCollection
        {
            // A name of its own, so hosts built in one process never share a scheduler.
            ["quartz.scheduler.instanceName"] = "GuardianClient-" + Guid.NewGuid().ToString("N"),
            ["quartz.threadPool.maxConcurrency"] = "4",
        }));
        services.AddSingleton<JobFactory>();
        services.AddTransient<ClientTaskJob>();
        services.AddSingleton<IClientScheduler, ClientScheduler>();
        services.AddHostedService<ClientService>();

        IHost host = builder.Build();
        return host;
    }

    /// <summary>The registry stores, the endpoint product, Windows Installer, WMI and the user session on Windows; their stand-ins elsewhere.</summary>
    private static void AddHostFacilities(IServiceCollection services, IConfiguration config, string installFolder)
    {
        if (OperatingSystem.IsWindows())
        {
            services.AddSingleton<IConfigStore, RegistryConfigStore>();
            services.AddSingleton<IEsetInformation>(new EsetInformation());
            services.AddSingleton<IAgentMsi, AgentMsi>();
            services.AddSingleton<IUsbDeviceEnumerator, UsbDeviceEnumerator>();
            services.AddSingleton<IUserSession, UserSession>();
            return;
        }

        string store = config.GetValue("Client:StoreFolder", installFolder)!;
        services.AddSingleton<IConfigStore>(new FileConfigStore(Path.Combine(store, "config.json")));
        services.AddSingleton<IEsetInformation>(new EndpointProductStandIn(Path.Combine(store, "endpoint-product")));
        services.AddSingleton<IAgentMsi>(new AgentMsiStandIn(Path.Combine(store, "windows-installer")));
        services.AddSingleton<IUsbDeviceEnumerator>(new UsbDeviceStandIn(config.GetValue("Client:UsbDeviceFolder", "/sys/bus/usb/devices")!));
        services.AddSingleton<IUserSession, UserSessionStandIn>();
    }
}
