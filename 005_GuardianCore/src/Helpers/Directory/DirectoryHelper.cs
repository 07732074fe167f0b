using System.IO;

namespace Guardian.Core.Helpers.Directory;

/// <summary>
/// The file system's directories behind <see cref="IDirectoryHelper"/>, so callers can be given another in tests.
/// </summary>
public class DirectoryHelper : IDirectoryHelper
{
    public bool Exists(string path) => System.IO.Directory.Exists(path);

    public DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

    public string[] GetFiles(string path, string searchPattern, SearchOption option) =>
        System.IO.Directory.GetFiles(path, searchPattern, option);

    public string[] GetDirectories(string path, string searchPattern, SearchOption option) =>
        System.IO.Directory.GetDirectories(path, searchPattern, option);

    public void Delete(string path, bool recursive = false) => System.IO.Directory.Delete(path, recursive);
}
