namespace Patch.Management.Core.Helpers.Security.Folders;

/// <summary>Creates and checks the folders that only the service and administrators may touch.</summary>
public static class ProtectedFolders
{
    /// <summary>
    /// Makes <paramref name="path"/> a protected folder: created when missing, given the protected
    /// rules when it lacks them, and refused when it is a link (which could lead the writes elsewhere)
    /// or still not protected afterwards. False with the reason when the folder is not usable.
    /// </summary>
    public static bool TryEnsureChild(IFolderSecurity security, string path, out string? reason)
    {
        ArgumentNullException.ThrowIfNull(security);
        try
        {
            var full = System.IO.Path.GetFullPath(path);
            var info = new DirectoryInfo(full);
            if (info.Exists && info.LinkTarget is not null)
            {
                reason = $"{full} is a link";
                return false;
            }
            if (!info.Exists) System.IO.Directory.CreateDirectory(full);
            if (!security.IsProtected(full, out _))
                security.Protect(full);
            return security.IsProtected(full, out reason);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                      or NotSupportedException or PlatformNotSupportedException)
        {
            reason = e.Message;
            return false;
        }
    }
}
