/*
 * Puts file system calls behind an interface. It covers opening, reading, writing, copying and
 * deleting files, getting and setting timestamps, checking whether a file is locked and removing
 * non-admin write access. Callers can depend on it instead of static file methods.
 */
using System.IO;

namespace Guardian.Core.Helpers.File;

public interface IFileHelper
{
    /// <summary>
    /// The returned FileStream is the caller's to dispose.
    /// </summary>
    public FileStream Open(string path, FileMode mode, FileAccess access);
    public void Delete(string path);
    public void WriteAllBytes(string path, byte[] bytes);

    public void WriteAllText(string path, string contents);

    public bool Exists(string path);

    public string ReadAllText(string path);

    public FileStream OpenRead(string path);

    public void Copy(string sourcePath, string destPath, bool overwrite);

    public byte[] ReadAllBytes(string path);

    public FileStream Create(string path, int bufferSize);

    public DateTime GetCreationTime(string path);

    public DateTime GetLastWriteTimeUtc(string path);

    public void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc);

    public bool IsFileLocked(string fileLocation);

    public bool RevokeNonAdminWrite(string path);
}
