// Stand-in for the registry settings store of the backup module (014 RegistryBackupConfigStore,
// HKLM\SOFTWARE\Albetro\PatchManagement\Config[\Backup]) on Linux: one JSON file,
// <Server:StoreFolder>/backup-config.json, whose names are the registry's ("BackupEnabled",
// "Backup\CloudWindow", ...). A number is kept as the registry keeps a DWORD, a window as a string.
using System.Text.Json;
using System.Text.Json.Nodes;
using Patch.Management.Core.Backup;

namespace PatchManagement.Server.Stubs;

public sealed class FileBackupConfigStore(string path) : IBackupConfigStore
{
    private readonly object _gate = new();

    public object? Read(BackupAdminConfigSpec spec)
    {
        lock (_gate)
        {
            return Load()[Name(spec)] switch
            {
                JsonValue v when v.TryGetValue<int>(out var n) => n,
                JsonValue v when v.TryGetValue<string>(out var s) => s,
                _ => null
            };
        }
    }

    public void Write(BackupAdminConfigSpec spec, long? number, string? text)
    {
        lock (_gate)
        {
            var values = Load();
            // As the registry: a number wins over text, neither removes the value; past the DWORD range throws.
            values[Name(spec)] = number is not null ? JsonValue.Create(checked((int)number)) : text is not null ? JsonValue.Create(text) : null;
            if (values[Name(spec)] is null)
                values.Remove(Name(spec));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path + ".tmp", values.ToJsonString());
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }

    private JsonObject Load()
    {
        try
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? [] : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string Name(BackupAdminConfigSpec spec) => spec.SubKey is null ? spec.Name : spec.SubKey + "\\" + spec.Name;
}
