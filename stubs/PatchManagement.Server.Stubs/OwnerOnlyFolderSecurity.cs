// Stand-in for the Windows ACLs of the protected folders (Core WindowsFolderSecurity: SYSTEM and
// Administrators only) on Linux: a folder is protected when no one but its owner may enter it (mode
// 0700); its owner is not checked.
using Patch.Management.Core.Helpers.Security.Folders;

namespace PatchManagement.Server.Stubs;

public sealed class OwnerOnlyFolderSecurity : IFolderSecurity
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    public bool IsProtected(string path, out string? reason)
    {
        var mode = File.GetUnixFileMode(path);
        reason = (mode & ~OwnerOnly) == 0 ? null : $"mode {Convert.ToString((int)mode, 8)} lets others in";
        return reason is null;
    }

    public void Protect(string path) => File.SetUnixFileMode(path, OwnerOnly);
}
