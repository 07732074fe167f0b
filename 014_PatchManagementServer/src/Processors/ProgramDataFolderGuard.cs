using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers.Security.Folders;
using Patch.Management.Server.Processors.Interface;

namespace Patch.Management.Server.Processors;

/// <summary>The protected data folder of the server: the auth folder with its LAN keys and state.</summary>
public sealed class ProgramDataFolderGuard(IFolderSecurity security, AuthFolder auth) : IProgramDataFolderGuard
{
    public void EnsureProtected()
    {
        if (!ProtectedFolders.TryEnsureChild(security, auth.Root, out var reason))
            throw new UnauthorizedAccessException($"The folder {auth.Root} is not protected: {reason}");
    }
}
