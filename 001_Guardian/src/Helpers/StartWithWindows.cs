using System.Security;
using Microsoft.Win32;

namespace Guardian.Helpers;

/// <summary>
/// Applies the "Start with Windows" setting: the console's Run entry for the signed-in user is
/// written while the setting is on and removed while it is off.
/// </summary>
public static class StartWithWindows
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Guardian";

    public static void Apply(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled && Environment.ProcessPath is { } exe)
                key.SetValue(ValueName, $"\"{exe}\"");
            else
                key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            ConsoleLog.Error("Start with Windows could not be applied.", ex);
        }
    }
}
