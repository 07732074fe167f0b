using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Patch.Management.Client.Pipes;

/// <summary>Who is at the other end of a pipe connection.</summary>
public interface IPipeCallerIdentity
{
    /// <summary>The connected process, or a refused caller when it cannot be established.</summary>
    WuPipeCaller Identify(NamedPipeServerStream pipe);
}

/// <summary>
/// The pipe client's process as Windows knows it: its id and session from the pipe, its user, group
/// membership and privileges from its token.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PipeCallerIdentity : IPipeCallerIdentity
{
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenQuery = 0x0008;
    private const int TokenPrivileges = 3;

    public WuPipeCaller Identify(NamedPipeServerStream pipe)
    {
        try
        {
            if (!GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId)
                || !GetNamedPipeClientSessionId(pipe.SafePipeHandle, out var sessionId))
                return WuPipeCaller.Refused("not_authorized");
            using var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
            if (process.IsInvalid || !OpenProcessToken(process, TokenQuery, out var token))
                return WuPipeCaller.Refused("not_authorized");
            using (token)
            using (var identity = new WindowsIdentity(token.DangerousGetHandle()))
            {
                return new WuPipeCaller
                {
                    ProcessId = (int)processId,
                    SessionId = (int)sessionId,
                    UserSid = identity.User?.Value,
                    Administrator = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),
                    ShutdownPrivilege = Holds(token, "SeShutdownPrivilege")
                };
            }
        }
        catch (Exception e) when (e is Win32Exception or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            return WuPipeCaller.Refused("not_authorized");
        }
    }

    // Whether the token holds the privilege at all, enabled or not (a shutdown enables it when it needs it).
    private static bool Holds(SafeAccessTokenHandle token, string privilege)
    {
        if (!LookupPrivilegeValue(null, privilege, out var luid)) return false;
        GetTokenInformation(token, TokenPrivileges, IntPtr.Zero, 0, out var length);
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!GetTokenInformation(token, TokenPrivileges, buffer, length, out _)) return false;
            // TOKEN_PRIVILEGES: a count, then LUID_AND_ATTRIBUTES entries of 12 bytes.
            var count = Marshal.ReadInt32(buffer);
            for (var i = 0; i < count; i++)
                if (Marshal.ReadInt64(buffer, 4 + i * 12) == luid) return true;
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, IntPtr information, int length, out int returned);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LookupPrivilegeValueW")]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);
}
