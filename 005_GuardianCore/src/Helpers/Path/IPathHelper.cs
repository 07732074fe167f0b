/*
 * Wraps path operations: file name, directory name and resolving a resource path.
 */
using System.IO;

namespace Guardian.Core.Helpers.Path;

public interface IPathHelper
{
    string GetFileName(string path);
    string GetResourcePath(string folderStructure);
    string GetDirectoryName(string path);
}
