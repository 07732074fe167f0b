using System.IO;
using System.Text.Json;
using System.Threading;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Json;
using Microsoft.Extensions.Logging;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>Persists the WU reboot-orchestration state under <c>json\wu\</c>, in a folder
/// protected by <see cref="WuProtectedFolder"/>.</summary>
public sealed class WuRebootStateStore
{
    /// <summary>Serializes every load→mutate→save of <c>wu-reboot.json</c> across callers, so a
    /// write-back by one cannot erase a change made by another.</summary>
    public SemaphoreSlim Lock { get; } = new(1, 1);

    private readonly ILogger<WuRebootStateStore> _logger;
    /// <summary>
    /// This guards single Load and Save calls only; a load-mutate-save sequence still needs Lock
    /// held around it.
    /// </summary>
    private readonly object _gate = new();

    public WuRebootStateStore(IAssemblyPathHelper assemblyPath, ILogger<WuRebootStateStore> logger)
        : this(Path.Combine(assemblyPath.GetAssemblyDirectoryPath(), "json", "wu"), logger) { }

    /// <summary>Seam for tests.</summary>
    internal WuRebootStateStore(string directory, ILogger<WuRebootStateStore> logger)
    {
        Directory = directory;
        FilePath = Path.Combine(directory, "wu-reboot.json");
        _logger = logger;
    }

    public string Directory { get; }

    public string FilePath { get; }

    public WuRebootState Load()
    {
        lock (_gate)
        {
            // Missing, Ok and every other status are the only three paths; a null deserialized
            // value counts as unreadable, not as an empty cycle.
            var read = AtomicFile.Read(FilePath, text => JsonSerializer.Deserialize<WuRebootState>(text, JsonOptions.Default));

            if (read.Status == AtomicReadStatus.Missing)
            {
                return new WuRebootState();
            }

            if (read.Status == AtomicReadStatus.Ok && read.Value != null)
            {
                // Defaults both for fields added after a cycle was persisted and for a serializer
                // that writes empty collections as null.
                read.Value.Restarts ??= new();
                read.Value.DoneActions ??= new();
                read.Value.ClampsReported ??= new();
                read.Value.RebootReports ??= new();

                return read.Value;
            }

            // Unreadable: log and start fresh — never kill the Scheduler.
            _logger.LogWarning("WU reboot state {Path} could not be read ({Status}); starting fresh", FilePath, read.Status);

            return new WuRebootState();
        }
    }

    public void Save(WuRebootState state)
    {
        lock (_gate)
        {
            // The folder is ensured on every save, so a directory deleted while the service runs
            // is recreated before the write.
            WuProtectedFolder.Ensure(Directory);

            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(state, JsonOptions.Default));
        }
    }
}
