using Guardian.Core.Helpers.AssemblyPath;

namespace Guardian.Core.Helpers.Path;

/// <summary>
/// Path parts, and the place of each <see cref="Resources.FolderStructure"/> entry: below the folder the
/// service runs from (where its db folder also lies).
/// </summary>
public class PathHelper : IPathHelper
{
    private readonly IAssemblyPath _assemblyPath;

    public PathHelper(IAssemblyPath assemblyPath)
    {
        _assemblyPath = assemblyPath;
    }

    public string GetFileName(string path) => System.IO.Path.GetFileName(path);

    /// <summary>
    /// The full path of a resource folder or file, e.g. "Temp" or "\data\42". Only the path is made; the
    /// folder itself is not created.
    /// </summary>
    public string GetResourcePath(string folderStructure)
    {
        // A leading separator would make the part rooted and drop the base folder.
        var relative = (folderStructure ?? "").Replace('\\', System.IO.Path.DirectorySeparatorChar)
            .TrimStart(System.IO.Path.DirectorySeparatorChar, '/');
        return System.IO.Path.Combine(_assemblyPath.GetAssemblyDirectoryPath(), relative);
    }

    // A root or a bare name has no directory part; that reads as "".
    public string GetDirectoryName(string path) => System.IO.Path.GetDirectoryName(path) ?? "";
}
