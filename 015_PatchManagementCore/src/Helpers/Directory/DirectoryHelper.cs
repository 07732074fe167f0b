namespace Patch.Management.Core.Helpers.Directory;

/// <summary>The file system's folders behind <see cref="IDirectoryHelper"/>.</summary>
public class DirectoryHelper : IDirectoryHelper
{
    public bool Exists(string? path) => System.IO.Directory.Exists(path);

    public string[] GetFiles(string path, string searchPattern, System.IO.SearchOption option) =>
        System.IO.Directory.GetFiles(path, searchPattern, option);

    public void Delete(string path, bool recursive = false) => System.IO.Directory.Delete(path, recursive);
}
