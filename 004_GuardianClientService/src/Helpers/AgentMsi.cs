using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// The management agent's Windows Installer package: its properties read from the package
/// (msi.dll), the installed version by upgrade code, and a quiet install through msiexec.
/// </summary>
public sealed class AgentMsi : IAgentMsi
{
    private const string InstallerInProgressKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\InProgress";

    public Version GetProductVersion(string msiPath) => Version.Parse(ReadProperty(msiPath, "ProductVersion")
        ?? throw new InvalidDataException($"{msiPath} has no ProductVersion"));

    public string? GetUpgradeCode(string msiPath) => ReadProperty(msiPath, "UpgradeCode");

    public Version? GetInstalledVersion(string upgradeCode)
    {
        var product = new StringBuilder(39);
        Version? newest = null;
        for (uint index = 0; MsiEnumRelatedProducts(upgradeCode, 0, index, product) == 0; index++)
        {
            var value = new StringBuilder(64);
            int length = value.Capacity;
            if (MsiGetProductInfo(product.ToString(), "VersionString", value, ref length) == 0
                && Version.TryParse(value.ToString(), out Version? version) && (newest is null || version > newest))
                newest = version;
        }
        return newest;
    }

    public int? Install(string msiPath, string logPath)
    {
        using Process? msiexec = Process.Start(new ProcessStartInfo("msiexec.exe",
            $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\"") { UseShellExecute = false, CreateNoWindow = true });
        if (msiexec is null) return null;
        msiexec.WaitForExit();
        return msiexec.ExitCode;
    }

    /// <summary>Windows Installer marks the install it is running; only one runs at a time.</summary>
    public PendingAgentInstall PendingInstall()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(InstallerInProgressKey);
        return key is null ? PendingAgentInstall.None : new PendingAgentInstall(true);
    }

    public PendingAgentInstall FindRunningInstall(IEnumerable<string> msiPaths)
    {
        RunningProcess? running = ProcessQuery.Wmi.Run()?.FirstOrDefault(process => msiPaths.Any(msi =>
            process.CommandLine?.Contains(msi, StringComparison.OrdinalIgnoreCase) == true));
        return running is null ? PendingAgentInstall.None : new PendingAgentInstall(true, running.CommandLine, running.Created);
    }

    private static string? ReadProperty(string msiPath, string property)
    {
        if (MsiOpenDatabase(msiPath, IntPtr.Zero, out IntPtr database) != 0) throw new IOException($"{msiPath} is not a readable package");
        IntPtr view = IntPtr.Zero, record = IntPtr.Zero, parameter = MsiCreateRecord(1);
        try
        {
            if (MsiDatabaseOpenView(database, "SELECT `Value` FROM `Property` WHERE `Property` = ?", out view) != 0
                || MsiRecordSetString(parameter, 1, property) != 0
                || MsiViewExecute(view, parameter) != 0 || MsiViewFetch(view, out record) != 0)
                return null;
            var value = new StringBuilder(256);
            int length = value.Capacity;
            return MsiRecordGetString(record, 1, value, ref length) == 0 ? value.ToString() : null;
        }
        finally
        {
            if (record != IntPtr.Zero) MsiCloseHandle(record);
            if (view != IntPtr.Zero) MsiCloseHandle(view);
            MsiCloseHandle(parameter);
            MsiCloseHandle(database);
        }
    }

    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiOpenDatabase(string path, IntPtr persist, out IntPtr database);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);
    [DllImport("msi.dll")] private static extern IntPtr MsiCreateRecord(uint fields);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiRecordSetString(IntPtr record, uint field, string value);
    [DllImport("msi.dll")] private static extern uint MsiViewExecute(IntPtr view, IntPtr record);
    [DllImport("msi.dll")] private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder value, ref int length);
    [DllImport("msi.dll")] private static extern uint MsiCloseHandle(IntPtr handle);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiEnumRelatedProducts(string upgradeCode, uint reserved, uint index, StringBuilder productCode);
    [DllImport("msi.dll", CharSet = CharSet.Unicode)] private static extern uint MsiGetProductInfo(string product, string property, StringBuilder value, ref int length);
}
