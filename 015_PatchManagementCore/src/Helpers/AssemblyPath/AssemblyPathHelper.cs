using System.Reflection;

namespace Patch.Management.Core.Helpers.AssemblyPath;

/// <summary>The entry assembly's folder.</summary>
public class AssemblyPathHelper : IAssemblyPathHelper
{
    // Empty when the entry assembly's location has no folder part.
    public string GetAssemblyDirectoryPath() =>
        System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location) ?? "";
}
