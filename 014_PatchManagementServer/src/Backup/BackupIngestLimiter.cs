namespace Patch.Management.Server.Backup;

/// <summary>One ingest slot per device: a device sends one chunk or commit at a time, so a second
/// transfer of the same device is refused (429 busy) before its body is read.</summary>
public sealed class BackupIngestLimiter
{
    private readonly HashSet<Guid> _busy = new();
    private readonly object _gate = new();

    /// <summary>The slot of <paramref name="deviceId"/>, released by disposing it; null when the device
    /// already holds one.</summary>
    public IDisposable? TryEnter(Guid deviceId)
    {
        lock (_gate)
        {
            if (!_busy.Add(deviceId))
                return null;
        }
        return new Slot(this, deviceId);
    }

    private sealed class Slot(BackupIngestLimiter owner, Guid deviceId) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) != 0)
                return;
            lock (owner._gate)
                owner._busy.Remove(deviceId);
        }
    }
}
