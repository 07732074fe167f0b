namespace Patch.Management.Core.Helpers.Security.Folders;

/// <summary>Checks a folder the service is about to write package files into.</summary>
public interface IInstallFolderGuard
{
    /// <summary>
    /// Creates <paramref name="path"/> when missing. Throws <see cref="IOException"/> when it is a link:
    /// the service would then write where the link leads, not where the package says.
    /// </summary>
    void Ensure(string? path);
}

public sealed class InstallFolderGuard : IInstallFolderGuard
{
    public void Ensure(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("No install folder given.", nameof(path));
        var full = System.IO.Path.GetFullPath(path);
        var dir = new DirectoryInfo(full);
        if (dir.Exists && dir.LinkTarget is not null)
            throw new IOException($"{full} is a link; nothing is written into it");
        System.IO.Directory.CreateDirectory(full);
    }
}
