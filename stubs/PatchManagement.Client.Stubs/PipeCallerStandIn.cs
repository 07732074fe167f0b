// Stands in for the pipe caller's identity (011 PipeCallerIdentity: the client process, session,
// token user, Administrators membership and shutdown privilege) off Windows, where a pipe is a Unix
// socket: the peer's process and user from the socket's credentials (SO_PEERCRED), its session from
// getsid; the user as the SID Windows gives a Unix user (S-1-22-1-<uid>); root is the administrator
// and holds the shutdown privilege.
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Patch.Management.Client.Pipes;

namespace Patch.Management.Client.Stubs;

public sealed class PipeCallerStandIn : IPipeCallerIdentity
{
    private const int SolSocket = 1, SoPeerCred = 17;

    public WuPipeCaller Identify(NamedPipeServerStream pipe)
    {
        var credentials = new int[3]; // pid, uid, gid
        var length = sizeof(int) * 3;
        if (getsockopt((int)pipe.SafePipeHandle.DangerousGetHandle(), SolSocket, SoPeerCred, credentials, ref length) != 0)
            return WuPipeCaller.Refused("not_authorized");
        var (pid, uid) = (credentials[0], credentials[1]);
        return new WuPipeCaller
        {
            ProcessId = pid,
            SessionId = getsid(pid),
            UserSid = "S-1-22-1-" + (uint)uid,
            Administrator = uid == 0,
            ShutdownPrivilege = uid == 0
        };
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int getsockopt(int socket, int level, int option, int[] value, ref int length);

    [DllImport("libc", SetLastError = true)]
    private static extern int getsid(int pid);
}
