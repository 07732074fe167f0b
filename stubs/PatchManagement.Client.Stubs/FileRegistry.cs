// Stands in for HKEY_LOCAL_MACHINE (015 Patch.Management.Core RegistryHelper) off Windows: one JSON
// file of keys, each an object of values. A value is a string (REG_SZ), a number (REG_DWORD), an
// array of strings (REG_MULTI_SZ) or an array of bytes (REG_BINARY). Key and value names are matched
// without regard to case, as Windows does; the 32-bit view of SOFTWARE\X is SOFTWARE\WOW6432Node\X.
using System.Text.Json;
using System.Text.Json.Nodes;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Client.Stubs;

public sealed class FileRegistry(string file) : IRegistryHelper
{
    private readonly object _lock = new();

    public string? GetString(string key, string name) => Value(key, name) is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    public int? GetDword(string key, string name) => Value(key, name) is JsonValue v && v.TryGetValue(out int i) ? i : null;

    public byte[]? GetBinary(string key, string name) =>
        Value(key, name) is JsonArray a && a.All(e => e is JsonValue v && v.TryGetValue(out int _)) ? a.Select(e => (byte)e!.GetValue<int>()).ToArray() : null;

    public string[]? GetMultiString(string key, string name) =>
        Value(key, name) is JsonArray a && a.All(e => e is JsonValue v && v.TryGetValue(out string? _)) ? a.Select(e => e!.GetValue<string>()).ToArray() : null;

    public IReadOnlyList<string> GetSubKeyNames(string key)
    {
        var prefix = key.TrimEnd('\\') + "\\";
        return Keys().Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(k => k[prefix.Length..].Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public IReadOnlyList<string> GetValueNames(string key) =>
        Read().FirstOrDefault(k => Same(k.Key, key)).Value is JsonObject values ? values.Select(v => v.Key).ToList() : [];

    public bool KeyExists(string key) =>
        Keys().Any(k => Same(k, key) || k.StartsWith(key.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));

    public string GetRegistryValue(string key) => ReadRegistryValue(key).Value ?? string.Empty;

    public RegistryValueRead ReadRegistryValue(string key)
    {
        if (!Split(key, out var path, out var name)) return default;
        if (Value(path, name) is { } value) return new RegistryValueRead(Text(value), false);
        var wow = path.StartsWith(@"SOFTWARE\", StringComparison.OrdinalIgnoreCase) ? @"SOFTWARE\WOW6432Node\" + path[9..] : null;
        return wow is not null && Value(wow, name) is { } value32 ? new RegistryValueRead(Text(value32), true) : default;
    }

    public bool SetRegistryValue(string key, string value) => Write(key, value ?? string.Empty);

    public bool SetDword(string key, int value) => Write(key, value);

    public bool DeleteValue(string key) => Write(key, null);

    // Sets the value, or removes it when there is none to set.
    private bool Write(string key, JsonNode? value)
    {
        if (!Split(key, out var path, out var name)) return false;
        lock (_lock)
        {
            var root = Read();
            var stored = root.FirstOrDefault(k => Same(k.Key, path)).Key ?? path;
            var values = root[stored] as JsonObject ?? new JsonObject();
            values.Remove(values.FirstOrDefault(v => Same(v.Key, name)).Key ?? name);
            if (value is not null) values[name] = value;
            root[stored] = values;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
    }

    private JsonNode? Value(string key, string name) =>
        Read().FirstOrDefault(k => Same(k.Key, key)).Value is JsonObject values
            ? values.FirstOrDefault(v => Same(v.Key, name)).Value
            : null;

    private IEnumerable<string> Keys() => Read().Select(k => k.Key);

    private JsonObject Read()
    {
        lock (_lock)
            return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) as JsonObject ?? new JsonObject() : new JsonObject();
    }

    private static bool Same(string a, string b) => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static bool Split(string? key, out string path, out string name)
    {
        var last = key?.LastIndexOf('\\') ?? -1;
        path = last > 0 ? key![..last] : "";
        name = last > 0 ? key![(last + 1)..] : "";
        return last > 0;
    }

    private static string Text(JsonNode value) => value switch
    {
        JsonArray a when a.All(e => e is JsonValue v && v.TryGetValue(out string? _)) => string.Join(Environment.NewLine, a.Select(e => e!.GetValue<string>())),
        JsonArray a => BitConverter.ToString(a.Select(e => (byte)e!.GetValue<int>()).ToArray()),
        JsonValue v when v.TryGetValue(out string? s) => s!,
        _ => value.ToJsonString()
    };
}
