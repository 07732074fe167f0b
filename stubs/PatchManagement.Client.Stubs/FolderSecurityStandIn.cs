// Stands in for folder ACLs (015 WindowsFolderSecurity: SYSTEM and Administrators only) off Windows:
// a protected folder is owned by the service's user (or root) and open to no group or other user.
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Client.Stubs;

public sealed class FolderSecurityStandIn : IFolderSecurity
{
    private const UnixFileMode Others = UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                                        | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;

    public bool IsProtected(string path, out string? reason)
    {
        var open = File.GetUnixFileMode(path) & Others;
        reason = open == 0 ? null : $"open to others ({open})";
        return reason is null;
    }

    public void Protect(string path) =>
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
}
