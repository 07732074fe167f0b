using Patch.Management.Core.Helpers.AssemblyPath;

namespace Patch.Management.Core.Helpers.Path;

/// <summary>Path parts, and the place of the program's own folders (below the folder it runs from).</summary>
public class PathHelper : IPathHelper
{
    private readonly IAssemblyPathHelper _assemblyPath;

    public PathHelper(IAssemblyPathHelper assemblyPath)
    {
        _assemblyPath = assemblyPath;
    }

    public string GetFileName(string path) => System.IO.Path.GetFileName(path);

    /// <summary>Only the path is made; the folder itself is not created.</summary>
    public string GetResourcePath(string folderStructure)
    {
        // A leading separator would make the part rooted and drop the base folder.
        var relative = (folderStructure ?? "").Replace('\\', System.IO.Path.DirectorySeparatorChar)
            .TrimStart(System.IO.Path.DirectorySeparatorChar, '/');
        return System.IO.Path.Combine(_assemblyPath.GetAssemblyDirectoryPath(), relative);
    }
}
