// Stand-in for the Windows registry config store (005 RegistryConfigStore,
// HKLM\SOFTWARE\GaldaTro\Guardian\Config) on Linux: the same string values, kept in one JSON file.
using System.Text.Json;
using Guardian.Core.Secrets;

namespace Guardian.Stubs;

public sealed class FileConfigStore(string path) : IConfigStore
{
    private readonly object _lock = new();

    public string? Get(string key)
    {
        lock (_lock) return Read().TryGetValue(key, out var value) ? value : null;
    }

    public void Set(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Key required", nameof(key));
        lock (_lock)
        {
            var values = Read();
            values[key] = value ?? "";
            Write(values);
        }
    }

    public bool Exists(string key)
    {
        lock (_lock) return Read().ContainsKey(key);
    }

    public void Delete(string key)
    {
        lock (_lock)
        {
            var values = Read();
            if (values.Remove(key)) Write(values);
        }
    }

    private Dictionary<string, string> Read() => File.Exists(path)
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
        : new();

    private void Write(Dictionary<string, string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(values));
    }
}
