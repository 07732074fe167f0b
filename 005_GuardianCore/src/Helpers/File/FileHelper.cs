using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Guardian.Core.Helpers.File;

/// <summary>
/// The file system behind <see cref="IFileHelper"/>, so callers can be given another in tests.
/// </summary>
public class FileHelper : IFileHelper
{
    /// <summary>Every right that lets a principal change a file's content, attributes, ACL or owner, or delete it.</summary>
    private const FileSystemRights WriteRights = FileSystemRights.Write | FileSystemRights.Delete |
        FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public FileStream Open(string path, FileMode mode, FileAccess access) => System.IO.File.Open(path, mode, access);

    public void Delete(string path) => System.IO.File.Delete(path);

    public void WriteAllBytes(string path, byte[] bytes) => System.IO.File.WriteAllBytes(path, bytes);

    public void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);

    public bool Exists(string path) => System.IO.File.Exists(path);

    public string ReadAllText(string path) => System.IO.File.ReadAllText(path);

    public FileStream OpenRead(string path) => System.IO.File.OpenRead(path);

    public void Copy(string sourcePath, string destPath, bool overwrite) => System.IO.File.Copy(sourcePath, destPath, overwrite);

    public byte[] ReadAllBytes(string path) => System.IO.File.ReadAllBytes(path);

    public FileStream Create(string path, int bufferSize) => System.IO.File.Create(path, bufferSize);

    public DateTime GetCreationTime(string path) => System.IO.File.GetCreationTime(path);

    public DateTime GetLastWriteTimeUtc(string path) => System.IO.File.GetLastWriteTimeUtc(path);

    public void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc) => System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);

    public bool IsFileLocked(string fileLocation)
    {
        try
        {
            // Another process holding the file open in any way makes an exclusive open fail.
            using var stream = System.IO.File.Open(fileLocation, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file is held by no one.
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    public bool RevokeNonAdminWrite(string path)
    {
        // File ACLs exist only on Windows; elsewhere nothing is changed.
        if (!OperatingSystem.IsWindows()) return false;

        var file = new FileInfo(path);
        var security = file.GetAccessControl();
        // Inherited rules are turned into explicit copies first, so the ones that grant write can be taken out.
        security.SetAccessRuleProtection(true, true);
        file.SetAccessControl(security);

        security = file.GetAccessControl();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow || (rule.FileSystemRights & WriteRights) == 0) continue;
            if (rule.IdentityReference.Equals(administrators) || rule.IdentityReference.Equals(system)) continue;

            // The principal keeps what it had apart from writing (reading, for one).
            security.RemoveAccessRuleSpecific(rule);
            var kept = rule.FileSystemRights & ~WriteRights;
            if (kept != 0)
                security.AddAccessRule(new FileSystemAccessRule(rule.IdentityReference, kept,
                    rule.InheritanceFlags, rule.PropagationFlags, AccessControlType.Allow));
        }

        file.SetAccessControl(security);
        return true;
    }
}
