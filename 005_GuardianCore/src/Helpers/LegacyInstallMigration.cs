using System.ServiceProcess;
using Microsoft.Win32;

namespace Guardian.Core.Helpers;

/// <summary>Checks around taking over the data of a previous installation.</summary>
public static class LegacyInstallMigration
{
    /// <summary>
    /// Whether no Windows service that is not stopped runs its executable from
    /// <paramref name="installFolder"/> or below it. Off Windows there are no such services.
    /// </summary>
    public static bool NoServiceRunsFrom(string installFolder)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(installFolder)) return true;

        var folder = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(installFolder))
            + System.IO.Path.DirectorySeparatorChar;
        foreach (var service in ServiceController.GetServices())
        {
            using (service)
            {
                if (service.Status == ServiceControllerStatus.Stopped) continue;
                var executable = ExecutableOf(service.ServiceName);
                if (executable != null && executable.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>The executable of a service's ImagePath, without quotes and arguments.</summary>
    private static string? ExecutableOf(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        var imagePath = (key?.GetValue("ImagePath") as string)?.Trim();
        if (string.IsNullOrEmpty(imagePath)) return null;

        if (imagePath.StartsWith('"'))
        {
            var end = imagePath.IndexOf('"', 1);
            return end > 1 ? imagePath[1..end] : null;
        }

        var exe = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe > 0 ? imagePath[..(exe + 4)] : imagePath;
    }
}
