namespace Patch.Management.Core.Servicing;

/// <summary>The service's one servicing gate: one holder at a time within the client service.</summary>
public sealed class ServicingGate : IServicingGate
{
    /// <summary>How long a package step waits for the gate before it is left for the next sync.</summary>
    public static readonly TimeSpan DefaultWait = TimeSpan.FromMinutes(5);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile ServicingHolder? _holder;

    public async Task<ServicingAcquireResult> AcquireAsync(ServicingHolder holder, TimeSpan wait, bool force, CancellationToken ct)
    {
        var acquired = await _gate.WaitAsync(force ? Timeout.InfiniteTimeSpan : wait, ct).ConfigureAwait(false);
        if (!acquired)
            return new ServicingAcquireResult { Status = ServicingAcquireStatus.Busy, Holder = _holder };
        _holder = holder;
        return new ServicingAcquireResult { Status = ServicingAcquireStatus.Acquired, Holder = holder, Lease = new Lease(this) };
    }

    private void Release()
    {
        _holder = null;
        _gate.Release();
    }

    /// <summary>Frees the gate once, however often it is disposed.</summary>
    private sealed class Lease(ServicingGate gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}
