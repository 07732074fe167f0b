namespace Patch.Management.Core.Helpers.AssemblyPath;

/// <summary>The folder the program runs from, behind an interface so tests can give another.</summary>
public interface IAssemblyPathHelper
{
    string GetAssemblyDirectoryPath();
}
