namespace Patch.Management.Core.Helpers.Path;

public interface IPathHelper
{
    string GetFileName(string path);

    /// <summary>The full path of a folder or file below the program's folder, e.g. "\data\42".</summary>
    string GetResourcePath(string folderStructure);
}
