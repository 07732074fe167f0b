/*
 * Returns the directory path of the application's assembly as a string.
 */
namespace Guardian.Core.Helpers.AssemblyPath;

public interface IAssemblyPath
{
    string GetAssemblyDirectoryPath();
}
