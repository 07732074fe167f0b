using System.ComponentModel;
using System.Diagnostics;

namespace Guardian.Helpers;

/// <summary>
/// Applies the "Start with Windows" setting. The console runs as administrator, and Windows starts
/// no elevated program from a Run entry, so a scheduled task starts it at logon with the highest
/// run level: created with schtasks while the setting is on, deleted while it is off.
/// </summary>
public static class StartWithWindows
{
    private const string TaskName = "Guardian";

    public static void Apply(bool enabled)
    {
        string[] arguments = enabled && Environment.ProcessPath is { } exe
            ? ["/Create", "/TN", TaskName, "/TR", $"\"{exe}\"", "/SC", "ONLOGON", "/RL", "HIGHEST", "/F"]
            : ["/Delete", "/TN", TaskName, "/F"];
        try
        {
            using var schtasks = Process.Start(new ProcessStartInfo("schtasks", arguments) { CreateNoWindow = true, RedirectStandardError = true })!;
            var error = schtasks.StandardError.ReadToEnd();
            schtasks.WaitForExit();
            // Deleting a task that is not there fails too; only a failed creation is reported.
            if (enabled && schtasks.ExitCode != 0)
                ConsoleLog.Error($"Start with Windows could not be applied: {error.Trim()}");
        }
        catch (Win32Exception ex)
        {
            ConsoleLog.Error("Start with Windows could not be applied.", ex);
        }
    }
}
