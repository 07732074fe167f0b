using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Jobs;
using Patch.Management.Client.Stubs;
using Patch.Management.Client.Timing;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Core.Reboot;
using Patch.Management.Core.WindowsUpdate;
using PatchManagement.Server.Stubs;
using Quartz;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Windows Update's part of the client's start: the inventory, the signed-policy check (the pinned roots),
/// the install engine, the restarts and the tray's WU and reboot commands, their state in
/// <c>json\wu\</c> of the install folder (the operator's restart document as <c>json\wu\pm-reboot.json</c>),
/// and their two jobs. Off Windows the host (WMI, the Windows Update agent, DISM) and the restart are the
/// stand-ins of stubs/, kept in Client:StoreFolder; the user session is the tray's.
/// </summary>
public static class WuStart
{
    public static void AddWu(IServiceCollection services, IConfiguration config, string installFolder)
    {
        if (OperatingSystem.IsWindows())
        {
            WuProtectedFolder.Security = new WindowsFolderSecurity();
            services.AddSingleton<IWuSystemProbe, WindowsWuSystemProbe>();
            services.AddSingleton<IWuServicing, WindowsWuServicing>();
            services.AddSingleton<IRebootExecutor, WindowsRebootExecutor>();
            services.AddSingleton<IWuSessionProbe>(new WuSessionProbe(ServiceCommandHelper.HasActiveUserSession));
        }
        else
        {
            var store = config.GetValue("Client:StoreFolder", installFolder)!;
            WuProtectedFolder.Security = new OwnerOnlyFolderSecurity();
            var host = new WuHostStandIn(store);
            services.AddSingleton<IWuSystemProbe>(host);
            services.AddSingleton<IWuServicing>(host);
            services.AddSingleton<IRebootExecutor>(new RebootStandIn(store));
            services.AddSingleton<IWuSessionProbe>(new WuSessionProbe(UserSessionStandIn.HasActiveUserSession));
        }
        services.TryAddSingleton<ICapabilityProvider>(new CapabilityProvider([PmCapabilities.WuInventory]));
        services.AddSingleton<IWuLocalFloorSource, RegistryWuLocalFloor>();
        services.AddSingleton(WuPolicyTrustStore.Pinned);
        services.AddSingleton<IWuServerClient, WuServerClient>();
        services.AddSingleton<WuClientStateStore>();
        services.AddSingleton<WuInstallStateStore>();
        services.AddSingleton<WuRebootStateStore>();
        services.AddSingleton<WuPolicySeqStore>();
        services.AddSingleton<WuNativeWuBackupStore>();
        services.AddSingleton<WuEventOutbox>();
        services.AddSingleton(new PmRebootStore(Path.Combine(installFolder, "json", "wu", "pm-reboot.json")));
        services.AddSingleton<WuAgentSelfCheck>();
        services.AddSingleton<WuInventoryCollector>();
        services.AddSingleton<WuSignedPolicyCheck>();
        services.AddSingleton<WuNativeWuManagement>();
        services.AddSingleton<WuInstallEngine>();
        services.AddSingleton(sp => new WuRebootRequests(sp.GetRequiredService<WuRebootStateStore>(), sp.GetRequiredService<PmRebootStore>(),
            sp.GetRequiredService<IWuLocalFloorSource>(), sp.GetRequiredService<IWuSessionProbe>(), sp.GetRequiredService<IRegistryHelper>(),
            sp.GetRequiredService<IWuSystemProbe>(), sp.GetRequiredService<IRebootExecutor>(), sp.GetRequiredService<WuEventOutbox>(),
            sp.GetService<Core.Auth.IAuthEventSink>(), sp.GetRequiredService<TimeProvider>(), null, Dns.GetHostName,
            sp.GetRequiredService<ILogger<WuRebootRequests>>()));
        services.AddSingleton<WuRebootCoordinator>();
        services.AddSingleton<IWuTrayCommands, WuTrayCommands>();
        services.AddSingleton<WuAgent>();
    }

    public static void AddJobs(IServiceCollectionQuartzConfigurator q)
    {
        var now = DateTimeOffset.UtcNow;
        q.AddJob<WuJob>(ClientTimings.WuJob, job => job.StoreDurably());
        q.AddTrigger(t => t.ForJob(ClientTimings.WuJob).StartAt(now + TimeSpan.FromMinutes(1))
            .WithSimpleSchedule(s => s.WithInterval(ClientTimings.Wu).RepeatForever()));
        q.AddJob<WuRebootJob>(ClientTimings.WuRebootJob, job => job.StoreDurably());
        q.AddTrigger(t => t.ForJob(ClientTimings.WuRebootJob).StartAt(now + ClientTimings.WuReboot)
            .WithSimpleSchedule(s => s.WithInterval(ClientTimings.WuReboot).RepeatForever()));
    }
}
