using Guardian.Client.Service.Processors.Interfaces;
using Guardian.Core.Enums;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;

namespace Guardian.Client.Service.Processors;

/// <summary>
/// The client service's own log files that changed since the last upload go to the server, which
/// keeps them per client beside its own logs.
/// </summary>
public class ClientApplicationLogProcessor(IServerWireProcessor wire, IPathHelper paths, IConfigStore config) : IClientApplicationLogProcessor
{
    public const string LastUploadKey = "ApplicationLogsUploadedUtc";

    public async Task SendApplicationLogsToServer(CancellationToken ct = default)
    {
        string folder = paths.GetResourcePath(FolderStructure.LogsFolder);
        if (!Directory.Exists(folder)) return;
        DateTime started = DateTime.UtcNow;
        DateTime since = DateTime.TryParse(config.Get(LastUploadKey), null, System.Globalization.DateTimeStyles.RoundtripKind, out var last)
            ? last : DateTime.MinValue;

        string temp = Path.Combine(paths.GetResourcePath(FolderStructure.TempFolder), "ApplicationLogs");
        Directory.CreateDirectory(temp);
        foreach (string log in Directory.GetFiles(folder).Where(f => File.GetLastWriteTimeUtc(f) >= since).Order())
        {
            // The current file is still open for writing: the upload reads a copy of it.
            string copy = Path.Combine(temp, Path.GetFileName(log));
            using (FileStream source = new(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (FileStream target = File.Create(copy))
            {
                await source.CopyToAsync(target, ct);
            }
            bool sent = await wire.DispatchAsync(copy, ConnectionEnum.SyncApplicationLogs, ct);
            File.Delete(copy);
            if (!sent) return;
        }
        config.Set(LastUploadKey, started.ToString("O"));
    }
}
