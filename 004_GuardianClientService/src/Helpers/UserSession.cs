using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// The Windows user session: the active console session's user (Terminal Services), whose token
/// the service (LocalSystem) starts the program with.
/// </summary>
public sealed class UserSession : IUserSession
{
    private const uint NoSession = 0xFFFFFFFF;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    public bool HasActiveUserSession()
    {
        uint session = WTSGetActiveConsoleSessionId();
        if (session == NoSession || !WTSQueryUserToken(session, out IntPtr token)) return false;
        CloseHandle(token);
        return true;
    }

    /// <summary>By process name only, so any process of the same file name counts.</summary>
    public bool IsRunning(string executable)
    {
        Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
        foreach (Process process in processes) process.Dispose();
        return processes.Length > 0;
    }

    public bool StartProcessAsCurrentSession(string executable, out string? failure)
    {
        failure = null;
        IntPtr token = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
            {
                failure = $"WTSQueryUserToken: {Marshal.GetLastWin32Error()}";
                return false;
            }
            CreateEnvironmentBlock(out environment, token, false);
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            if (!CreateProcessAsUser(token, executable, $"\"{executable}\"", IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment, Path.GetDirectoryName(executable), ref startup, out ProcessInformation process))
            {
                failure = $"CreateProcessAsUser: {Marshal.GetLastWin32Error()}";
                return false;
            }
            CloseHandle(process.hThread);
            CloseHandle(process.hProcess);
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (token != IntPtr.Zero) CloseHandle(token);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, string commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string? currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);
}
