using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Json;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// One state file of the client's WU in <c>json\wu\</c> (guarded by <see cref="WuProtectedFolder"/>),
/// read and written whole. A file that does not read is logged and starts fresh, never stopping a job.
/// </summary>
public abstract class WuJsonStore<T> where T : class, new()
{
    private readonly object _gate = new();
    private readonly ILogger _logger;

    protected WuJsonStore(string directory, string fileName, ILogger logger)
    {
        Directory = directory;
        FilePath = Path.Combine(directory, fileName);
        _logger = logger;
    }

    /// <summary>Held around every load, change and save, so two callers never overwrite each other's change.</summary>
    public SemaphoreSlim Lock { get; } = new(1, 1);

    public string Directory { get; }

    public string FilePath { get; }

    public T Load() => Read(out _) ?? new T();

    public void Save(T value)
    {
        lock (_gate)
        {
            WuProtectedFolder.Ensure(Directory);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(value, JsonOptions.Default));
        }
    }

    /// <summary>Removes the file and its backup copy.</summary>
    public void Delete()
    {
        lock (_gate)
        {
            File.Delete(FilePath);
            File.Delete(FilePath + AtomicFile.BackupSuffix);
        }
    }

    /// <summary>The stored value; null when there is none or it does not read.</summary>
    protected T? Read(out AtomicReadStatus status)
    {
        lock (_gate)
        {
            var read = AtomicFile.Read(FilePath, text => JsonSerializer.Deserialize<T>(text, JsonOptions.Default));
            status = read.Status;
            if (read.Status is not (AtomicReadStatus.Ok or AtomicReadStatus.Missing))
                _logger.LogWarning("WU state {Path} could not be read ({Status}); starting fresh", FilePath, read.Status);
            return read.Value;
        }
    }
}
