namespace Patch.Management.Core.Servicing;

/// <summary>
/// Windows Installer holds the machine-wide mutex "_MSIExecute" while it runs an installation; it runs
/// one at a time for everyone, so a package installer started meanwhile would only wait or fail.
/// </summary>
public sealed class InstallerActivity : IInstallerActivity
{
    private const string MsiExecuteMutex = @"Global\_MSIExecute";

    public string? BusyReason()
    {
        try
        {
            if (!Mutex.TryOpenExisting(MsiExecuteMutex, out var mutex)) return null;
            mutex.Dispose();
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists; only this account may not open it.
        }
        return "Windows Installer is running another installation";
    }
}
