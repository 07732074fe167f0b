using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Patch.Management.Core.Helpers;

/// <summary>The user session half: a service (session 0) starts a program on the logged-on user's desktop.</summary>
public static partial class ServiceCommandHelper
{
    private const int WTSActive = 0;
    private const uint MaximumAllowed = 0x02000000;
    private const int SecurityIdentification = 1;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    /// <summary>True when a user is logged on to an active session (console or connected remote desktop).</summary>
    [SupportedOSPlatform("windows")]
    public static bool HasActiveUserSession() => ActiveSession() is not null;

    /// <summary>
    /// Starts the program as the user of the active session, on that user's desktop and with that
    /// user's environment. False with the failing step when it could not.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool StartProcessAsCurrentSession(string path, out LaunchFailure? failure)
    {
        failure = null;
        var session = ActiveSession();
        if (session is null)
        {
            failure = new LaunchFailure("session", 1008 /* ERROR_NO_TOKEN */);
            return false;
        }

        IntPtr userToken = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            if (!WTSQueryUserToken(session.Value, out userToken))
            {
                failure = new LaunchFailure("token", Marshal.GetLastWin32Error());
                return false;
            }
            if (!DuplicateTokenEx(userToken, MaximumAllowed, IntPtr.Zero, SecurityIdentification, TokenPrimary, out primary))
            {
                failure = new LaunchFailure("duplicate", Marshal.GetLastWin32Error());
                return false;
            }
            if (!CreateEnvironmentBlock(out environment, primary, false))
            {
                failure = new LaunchFailure("environment", Marshal.GetLastWin32Error());
                return false;
            }

            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
            // CreateProcessAsUser may write into the command line, so it gets its own buffer.
            var commandLine = new System.Text.StringBuilder($"\"{path}\"");
            if (!CreateProcessAsUser(primary, path, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment, environment,
                    System.IO.Path.GetDirectoryName(path), ref startup, out var info))
            {
                failure = new LaunchFailure("create", Marshal.GetLastWin32Error());
                return false;
            }
            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (userToken != IntPtr.Zero) CloseHandle(userToken);
        }
    }

    /// <summary>The console session when a user is active on it, else the first active remote session.</summary>
    [SupportedOSPlatform("windows")]
    private static int? ActiveSession()
    {
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var sessions, out var count)) return null;
        try
        {
            var console = unchecked((int)WTSGetActiveConsoleSessionId());
            int? found = null;
            var size = Marshal.SizeOf<SessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<SessionInfo>(sessions + i * size);
                // Session 0 holds the services, never a user's desktop.
                if (session.State != WTSActive || session.SessionId == 0) continue;
                if (session.SessionId == console) return console;
                found ??= session.SessionId;
            }
            return found;
        }
        finally
        {
            WTSFreeMemory(sessions);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SessionInfo
    {
        public int SessionId;
        public string WinStationName;
        public int State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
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

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int type, out IntPtr newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, System.Text.StringBuilder commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, string? directory,
        ref StartupInfo startup, out ProcessInformation information);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
