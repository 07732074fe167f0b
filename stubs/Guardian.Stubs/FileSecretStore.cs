// Stand-in for the Windows DPAPI secret store (005 RegistryDpapiSecretStore,
// HKLM\SOFTWARE\GaldaTro\Guardian\Secrets) on Linux: the values are kept unencrypted in a JSON file
// that only the service's user may read.
using Guardian.Core.Secrets;

namespace Guardian.Stubs;

public sealed class FileSecretStore : ISecretStore
{
    private readonly FileConfigStore _file;

    public FileSecretStore(string path)
    {
        _file = new FileConfigStore(path);
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, "{}");
        }
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    public string? Get(string key) => _file.Get(key);
    public void Set(string key, string value) => _file.Set(key, value);
    public bool Exists(string key) => _file.Exists(key);
    public void Delete(string key) => _file.Delete(key);
}
