using System.Text.Json;
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// The wire carries files: a payload is written as JSON to the client's Temp folder, dispatched,
/// and removed again.
/// </summary>
public static class WirePayload
{
    public static async Task<bool> SendAsync(this IServerWireProcessor wire, IPathHelper paths, string name, object payload,
        ConnectionEnum connection, CancellationToken ct)
    {
        string folder = paths.GetResourcePath(FolderStructure.TempFolder);
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, $"{name}-{Guid.NewGuid():N}.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(payload), ct);
        try
        {
            return await wire.DispatchAsync(file, connection, ct);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
