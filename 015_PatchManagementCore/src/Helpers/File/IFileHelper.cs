namespace Patch.Management.Core.Helpers.File;

/// <summary>The files the client works on, behind an interface so callers can be given another.</summary>
public interface IFileHelper
{
    bool Exists(string path);

    System.IO.FileStream OpenRead(string path);

    string ReadAllText(string path);

    void Delete(string path);
}
