using Patch.Management.Core.Auth;
using Patch.Management.Server.Processors.Interface;

namespace Patch.Management.Server.Processors;

/// <summary>The protected data folder of the server: the auth folder with its LAN keys and state.</summary>
public sealed class ProgramDataFolderGuard(AuthFolder auth) : IProgramDataFolderGuard
{
    public void EnsureProtected() => auth.EnsureRoot();
}
