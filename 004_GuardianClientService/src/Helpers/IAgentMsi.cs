using System;

namespace Guardian.Client.Service.Helpers;

public interface IAgentMsi
{
    Version GetProductVersion(string msiPath);
    string? GetUpgradeCode(string msiPath);
    Version? GetInstalledVersion(string upgradeCode);
    /// <summary>
    /// Returns a nullable exit code.
    /// </summary>
    int? Install(string msiPath, string logPath);
    PendingAgentInstall PendingInstall();

    /// <summary>
    /// An agent install that an msiexec process is running right now for one of the given packages.
    /// </summary>
    PendingAgentInstall FindRunningInstall(System.Collections.Generic.IEnumerable<string> msiPaths);
}
