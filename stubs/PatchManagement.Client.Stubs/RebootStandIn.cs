// Stands in for the restart of the host off Windows (011 WindowsRebootExecutor: shutdown.exe /r): it
// restarts nothing; it records each restart it is asked for as a line of <store>/wu-actions.log
// ("restart", "forced" when applications are closed without asking, and the message) and answers that
// the call went through. The new boot that follows a real restart is the host's to show (the registry's
// BootId, lastBoot in wu-host.json).
using Patch.Management.Core.Reboot;

namespace Patch.Management.Client.Stubs;

public sealed class RebootStandIn(string store) : IRebootExecutor
{
    public RebootCall Restart(bool force, string message)
    {
        WuHostStandIn.Record(Path.Combine(store, "wu-actions.log"), "restart" + (force ? " forced" : string.Empty) + " " + message);
        return new RebootCall { Ok = true, Method = "stand-in" };
    }
}
