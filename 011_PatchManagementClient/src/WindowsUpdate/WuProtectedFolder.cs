using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The folder of the client's WU state (<c>json\wu\</c>): the policy sequence, the install, restart and
/// event records decide what the service installs and when it restarts the host, so only the service
/// and administrators may write there.
/// </summary>
public static class WuProtectedFolder
{
    /// <summary>The folder rules in use; the start sets them (Windows ACLs, or their stand-in elsewhere).</summary>
    public static IFolderSecurity? Security { get; set; }

    /// <summary>Creates the folder when missing and protects it; throws when it is a link or stays open to others.</summary>
    public static void Ensure(string directory)
    {
        var security = Security ?? throw new InvalidOperationException("No folder security is set for the WU state folder.");
        if (!ProtectedFolders.TryEnsureChild(security, directory, out var reason))
            throw new IOException($"The WU state folder {directory} is not protected ({reason}); nothing is written there.");
    }
}
