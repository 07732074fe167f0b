using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Guardian.Server.Service.Helpers;

/// <summary>
/// Reads the service's recovery settings (the SCM failure actions) from its registry key.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ServiceRecovery
{
    private const int ScActionRestart = 1;

    /// <summary>
    /// True when one of the service's failure actions restarts it. The FailureActions value holds
    /// SERVICE_FAILURE_ACTIONS: five 32-bit fields (the fourth is the action count), then one
    /// (type, delay) pair of 32-bit fields per action.
    /// </summary>
    public static bool RestartsOnFailure(string serviceName)
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}");
        if (key?.GetValue("FailureActions") is not byte[] blob || blob.Length < 20)
        {
            return false;
        }

        int count = BitConverter.ToInt32(blob, 12);
        for (int i = 0; i < count && 20 + i * 8 + 4 <= blob.Length; i++)
        {
            if (BitConverter.ToInt32(blob, 20 + i * 8) == ScActionRestart)
            {
                return true;
            }
        }
        return false;
    }
}
