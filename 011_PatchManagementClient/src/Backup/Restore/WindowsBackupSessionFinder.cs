using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Patch.Management.Client.Backup.Restore;

/// <summary>A person's active Windows session, from the sessions Terminal Services lists.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsBackupSessionFinder : IBackupSessionFinder
{
    private const int WtsActive = 0, WtsUserName = 5, WtsDomainName = 7;

    public int? SessionOf(string? sid)
    {
        if (string.IsNullOrEmpty(sid) || !WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var list, out var count))
            return null;
        try
        {
            var size = Marshal.SizeOf<SessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var session = Marshal.PtrToStructure<SessionInfo>(list + i * size);
                if (session.State == WtsActive && string.Equals(SidOf(session.SessionId), sid, StringComparison.OrdinalIgnoreCase))
                    return session.SessionId;
            }
            return null;
        }
        finally
        {
            WTSFreeMemory(list);
        }
    }

    private static string? SidOf(int session)
    {
        var user = Query(session, WtsUserName);
        if (string.IsNullOrEmpty(user))
            return null;
        try
        {
            return new NTAccount(Query(session, WtsDomainName) ?? string.Empty, user).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException)
        {
            return null;
        }
    }

    private static string? Query(int session, int info)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, info, out var buffer, out _))
            return null;
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSEnumerateSessionsW")]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, EntryPoint = "WTSQuerySessionInformationW")]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int info, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
