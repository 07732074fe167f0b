// Stand-in for the admin pipe's Windows security (014 WindowsAdminPipeHost: a message-mode pipe that
// only SYSTEM and Administrators may open, the caller's token read for the audit) on Linux, where .NET
// serves a pipe name as the Unix socket /tmp/CoreFxPipe_<name>: the socket is the service user's own
// (CurrentUserOnly: mode 0600 and the peer's uid checked), a byte stream, and the caller is that user.
using System.IO.Pipes;
using Patch.Management.Server.Backup.Admin;

namespace PatchManagement.Server.Stubs;

public sealed class UnixAdminPipeHost : IBackupAdminPipeHost
{
    public NamedPipeServerStream Create(string name, bool first) =>
        new(name, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    public (string? Sid, string? Name) Caller(NamedPipeServerStream pipe) => (null, Environment.UserName);
}
