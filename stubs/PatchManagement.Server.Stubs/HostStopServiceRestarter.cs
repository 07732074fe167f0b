// Stand-in for the Windows service restart (014 WindowsServiceRestarter: the server's own binary,
// started with --backup-restart-service, stops and starts the AlbetroPatchManagementServer service) on
// Linux: after the delay the host stops, and the service manager that runs it (systemd's
// Restart=always) starts it again; the answer that asked for it goes out first.
using Microsoft.Extensions.Hosting;
using Patch.Management.Server.Backup.Admin;

namespace PatchManagement.Server.Stubs;

public sealed class HostStopServiceRestarter(IHostApplicationLifetime lifetime) : IBackupServiceRestarter
{
    public bool Schedule(TimeSpan delay, out string? error)
    {
        error = null;
        _ = Task.Delay(delay).ContinueWith(_ => lifetime.StopApplication(), TaskScheduler.Default);
        return true;
    }
}
