// Stands in for the user session the tray is started in (015 ServiceCommandHelper.HasActiveUserSession
// and StartProcessAsCurrentSession: Terminal Services and CreateProcessAsUser) off Windows: a session
// is a graphical display (DISPLAY or WAYLAND_DISPLAY set); the tray starts as the service's own
// user, through mono when its file is not itself executable; it runs when a process's command line
// names its file (as the program, or as the first argument of a host such as mono).
using System.Diagnostics;
using Patch.Management.Core.Helpers;

namespace Patch.Management.Client.Stubs;

public static class UserSessionStandIn
{
    public static bool HasActiveUserSession() =>
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
        || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    public static bool IsRunning(string path) =>
        Directory.EnumerateDirectories("/proc").Any(process => Arguments(process).Take(2).Contains(path));

    public static bool StartProcessAsCurrentSession(string path, out LaunchFailure? failure)
    {
        failure = HasActiveUserSession() ? null : new LaunchFailure("session", 1008);
        if (failure is not null) return false;
        var direct = (File.GetUnixFileMode(path) & UnixFileMode.UserExecute) != 0;
        var start = new ProcessStartInfo(direct ? path : "mono") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path)! };
        if (!direct) start.ArgumentList.Add(path);
        try
        {
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            failure = new LaunchFailure("create", e.NativeErrorCode);
            return false;
        }
    }

    private static string[] Arguments(string process)
    {
        try
        {
            return File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return []; // not a process, or one that has just ended
        }
    }
}
