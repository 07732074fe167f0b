using System.IO;

namespace Guardian.Core.Helpers.Directory;

public interface IDirectoryHelper
{
    public bool Exists(string path);

    public DirectoryInfo CreateDirectory(string path);

    public string[] GetFiles(string path, string searchPattern, SearchOption option);

    public string[] GetDirectories(string path, string searchPattern, SearchOption option);

    /// <summary>
    /// Deletes a directory.
    /// </summary>
    /// <param name="path">The path of the directory to delete.</param>
    /// <param name="recursive">Remove a directory and all subdirectories and files if any exist.</param>
    public void Delete(string path, bool recursive = false);
}
