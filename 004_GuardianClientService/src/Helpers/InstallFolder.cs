using Guardian.Core.Helpers.AssemblyPath;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// The folder the client service keeps its files in (pin files, databases, logs and the other
/// resource folders): the setting Client:InstallFolder, by default the program's own folder.
/// </summary>
public sealed class InstallFolder(string folder) : IAssemblyPath
{
    public string GetAssemblyDirectoryPath() => folder;
}
