using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Patch.Management.BackupConsole.Pipes;

/// <summary>Who holds the server end of a pipe: its process, and whether that process runs the image a
/// service is configured with, so a pipe of the same name held by another program is not trusted.</summary>
[SupportedOSPlatform("windows")]
public static class PipeServerCheck
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ScManagerConnect = 0x0001, ServiceQueryStatus = 0x0004;

    /// <summary>True when the pipe's server process runs the image that the service <paramref name="serviceName"/>
    /// is configured with (its ImagePath), and that image is <paramref name="executableName"/>.</summary>
    public static bool IsServiceImage(SafePipeHandle handle, string serviceName, string executableName)
    {
        if (!GetNamedPipeServerProcessId(handle, out var pid))
            return false;
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName);
        var command = key?.GetValue("ImagePath") as string;
        return command is not null && ImageOf(pid) is { } image
            && ServiceImagePath.Matches(Environment.ExpandEnvironmentVariables(command), image, executableName);
    }

    /// <summary>True when the pipe's server process is the running process of one of the services
    /// <paramref name="serviceNames"/>, as the service control manager reports it.</summary>
    public static bool IsServiceProcess(SafePipeHandle handle, IReadOnlyList<string> serviceNames)
    {
        if (!GetNamedPipeServerProcessId(handle, out var pid))
            return false;
        var manager = OpenSCManager(null, null, ScManagerConnect);
        if (manager == IntPtr.Zero)
            return false;
        try
        {
            foreach (var name in serviceNames)
            {
                var service = OpenService(manager, name, ServiceQueryStatus);
                if (service == IntPtr.Zero)
                    continue;
                try
                {
                    // SERVICE_STATUS_PROCESS: dwCurrentState at 4 (4 = running), dwProcessId at 28.
                    var status = new byte[36];
                    if (QueryServiceStatusEx(service, 0, status, status.Length, out _)
                        && BitConverter.ToUInt32(status, 4) == 4 && BitConverter.ToUInt32(status, 28) == pid)
                        return true;
                }
                finally
                {
                    CloseServiceHandle(service);
                }
            }
            return false;
        }
        finally
        {
            CloseServiceHandle(manager);
        }
    }

    private static string? ImageOf(uint pid)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process == IntPtr.Zero)
            return null;
        try
        {
            var buffer = new StringBuilder(32768);
            var size = buffer.Capacity;
            return QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenSCManagerW")]
    private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenServiceW")]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(IntPtr service, int level, byte[] buffer, int size, out int needed);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
