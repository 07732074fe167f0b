namespace Patch.Management.Core.Helpers.Security.Folders;

/// <summary>The access rules of the folders only the service and administrators may touch.</summary>
public interface IFolderSecurity
{
    /// <summary>True when only SYSTEM and Administrators can reach <paramref name="path"/>; else why not.</summary>
    bool IsProtected(string path, out string? reason);

    /// <summary>Gives <paramref name="path"/> the protected rules: SYSTEM and Administrators only, nothing inherited.</summary>
    void Protect(string path);
}
