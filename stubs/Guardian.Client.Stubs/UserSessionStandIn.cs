// Stands in for the Windows user session (004 Guardian.Client.Service.Helpers.UserSession: Terminal
// Services and CreateProcessAsUser) off Windows: a user session is a graphical display
// (DISPLAY or WAYLAND_DISPLAY set); a program runs when a process's command line names its file
// (as its program, or as the first argument of a host such as mono or sh); a program is started
// as the service's own user, through mono for a .exe that is not itself executable.
using System.Diagnostics;
using Guardian.Client.Service.Helpers;

namespace Guardian.Stubs;

public sealed class UserSessionStandIn : IUserSession
{
    public bool HasActiveUserSession()
        => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
           || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));

    public bool IsRunning(string executable)
    {
        foreach (string process in Directory.EnumerateDirectories("/proc"))
        {
            string[] arguments;
            try
            {
                arguments = File.ReadAllText(Path.Combine(process, "cmdline")).Split('\0');
            }
            catch (Exception)
            {
                continue; // not a process, or one that has just ended
            }
            if (arguments.Take(2).Any(argument => argument == executable)) return true;
        }
        return false;
    }

    public bool StartProcessAsCurrentSession(string executable, out string? failure)
    {
        failure = null;
        bool runnable = (File.GetUnixFileMode(executable) & UnixFileMode.UserExecute) != 0;
        ProcessStartInfo start = runnable ? new(executable) : new("mono", $"\"{executable}\"");
        start.UseShellExecute = false;
        start.WorkingDirectory = Path.GetDirectoryName(executable)!;
        try
        {
            Process.Start(start)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            failure = ex.Message;
            return false;
        }
    }
}
