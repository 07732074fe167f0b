using System.Security.Cryptography;
using System.Text;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Core.Auth;

/// <summary>
/// The protected auth folder: a folder only SYSTEM and Administrators reach, holding small files
/// sealed by an <see cref="ISecretProtector"/> under their purpose string. Files are replaced whole.
/// </summary>
public sealed class AuthFolder
{
    private readonly IFolderSecurity _security;
    private readonly ISecretProtector _protector;

    public AuthFolder(IFolderSecurity security, ISecretProtector protector, string? root = null)
    {
        _security = security ?? throw new ArgumentNullException(nameof(security));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        Root = Path.GetFullPath(root ?? DefaultRoot);
    }

    /// <summary>&lt;ProgramData&gt;\Albetro\PatchManagement\auth.</summary>
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "PatchManagement", "auth");

    public string Root { get; }

    /// <summary>
    /// Opens <paramref name="name"/>. <see cref="AuthFileStatus.Invalid"/> (with the problem) when it
    /// does not open under <paramref name="purpose"/> or the folder is open to others; read errors throw.
    /// </summary>
    public AuthFileStatus TryRead(string name, string purpose, out byte[] data, out string? problem)
    {
        data = [];
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            problem = null;
            return AuthFileStatus.Absent;
        }
        // A sealed file in a folder others can write is no proof of anything.
        if (!_security.IsProtected(Root, out problem))
            return AuthFileStatus.Invalid;
        var blob = File.ReadAllBytes(path);
        try
        {
            data = _protector.Unprotect(blob, Encoding.UTF8.GetBytes(purpose));
            return AuthFileStatus.Ok;
        }
        catch (CryptographicException e)
        {
            problem = e.Message;
            return AuthFileStatus.Invalid;
        }
    }

    /// <summary>Seals <paramref name="data"/> under <paramref name="purpose"/> and replaces <paramref name="name"/> with it.</summary>
    public void Write(string name, string purpose, byte[] data)
    {
        var path = PathOf(name);
        EnsureRoot();
        var blob = _protector.Protect(data, Encoding.UTF8.GetBytes(purpose));
        var temp = path + ".tmp";
        using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            file.Write(blob);
        File.Move(temp, path, overwrite: true);
    }

    public void Delete(string name)
    {
        var path = PathOf(name);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>Creates the folder with its protected rules; throws when it cannot be made safe.</summary>
    public void EnsureRoot()
    {
        if (!ProtectedFolders.TryEnsureChild(_security, Root, out var reason))
            throw new UnauthorizedAccessException($"The auth folder {Root} is not protected: {reason}");
    }

    private string PathOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name != Path.GetFileName(name) || name is "." or "..")
            throw new ArgumentException("Not a file name.", nameof(name));
        return Path.Combine(Root, name);
    }
}
