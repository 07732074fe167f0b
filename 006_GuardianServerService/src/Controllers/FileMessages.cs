using Guardian.Core.Helpers.Security.Hash;
using Guardian.Core.Models.Daily;

namespace Guardian.Server.Service.Controllers;

/// <summary>Files of a server folder as the messages a client applies (name, place, SHA-256, content).</summary>
public static class FileMessages
{
    public static SendFileMessage For(ICryptoHelper crypto, string root, string path)
    {
        using FileStream stream = File.OpenRead(path);
        return new SendFileMessage
        {
            FileName = Path.GetFileName(path),
            FileLocation = Path.GetRelativePath(root, Path.GetDirectoryName(path)!).Replace('\\', '/'),
            FileHash = crypto.CalcSHA256HashString(stream),
            File = File.ReadAllBytes(path),
        };
    }

    public static List<SendFileMessage> All(ICryptoHelper crypto, string root)
        => Directory.Exists(root)
            ? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order().Select(path => For(crypto, root, path)).ToList()
            : [];
}
