namespace Patch.Management.Core.Helpers.File;

/// <summary>The file system behind <see cref="IFileHelper"/>.</summary>
public class FileHelper : IFileHelper
{
    public bool Exists(string path) => System.IO.File.Exists(path);

    public System.IO.FileStream OpenRead(string path) => System.IO.File.OpenRead(path);

    public string ReadAllText(string path) => System.IO.File.ReadAllText(path);

    public void Delete(string path) => System.IO.File.Delete(path);
}
