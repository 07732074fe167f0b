using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Patch.Management.Core.Reboot;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Restarts Windows through <c>shutdown.exe</c> (which holds the shutdown privilege for the call): a
/// planned restart at once, the message shown to a signed-in user, applications closed without asking
/// when forced. Its exit code is the error of a failed call.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRebootExecutor : IRebootExecutor
{
    public RebootCall Restart(bool force, string message)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "shutdown.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "/r", "/t", "0", "/d", "p:2:17", "/c", message }) start.ArgumentList.Add(argument);
        if (force) start.ArgumentList.Add("/f");
        try
        {
            using var process = Process.Start(start)!;
            if (!process.WaitForExit(TimeSpan.FromSeconds(30)))
                return new RebootCall { Ok = false, Method = "shutdown.exe", Error = 1460 };
            return new RebootCall { Ok = process.ExitCode == 0, Method = "shutdown.exe", Error = process.ExitCode };
        }
        catch (Win32Exception e)
        {
            return new RebootCall { Ok = false, Method = "shutdown.exe", Error = e.NativeErrorCode };
        }
    }
}
