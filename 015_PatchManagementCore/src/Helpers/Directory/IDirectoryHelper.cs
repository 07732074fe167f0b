namespace Patch.Management.Core.Helpers.Directory;

/// <summary>The folders the client works on, behind an interface so callers can be given another.</summary>
public interface IDirectoryHelper
{
    bool Exists(string? path);

    string[] GetFiles(string path, string searchPattern, System.IO.SearchOption option);

    /// <summary>Deletes the folder; with <paramref name="recursive"/>, everything in it too.</summary>
    void Delete(string path, bool recursive = false);
}
