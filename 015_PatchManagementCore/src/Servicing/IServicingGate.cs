namespace Patch.Management.Core.Servicing;

/// <summary>
/// Servicing work (installers, Windows Update installs) runs one holder at a time: a holder keeps the
/// gate until it disposes its lease.
/// </summary>
public interface IServicingGate
{
    /// <summary>
    /// Waits up to <paramref name="wait"/> for the gate. A <paramref name="force"/>d request waits until
    /// the gate is free (or <paramref name="ct"/> is cancelled), however long that takes.
    /// </summary>
    Task<ServicingAcquireResult> AcquireAsync(ServicingHolder holder, TimeSpan wait, bool force, CancellationToken ct);
}

/// <summary>Who holds, or asks for, the servicing gate.</summary>
public sealed class ServicingHolder
{
    /// <summary>The kind of work, e.g. "package".</summary>
    public string Kind { get; init; } = "";
    /// <summary>Which one, e.g. the package id.</summary>
    public string? Id { get; init; }

    public override string ToString() => string.IsNullOrEmpty(Id) ? Kind : $"{Kind} {Id}";
}

public enum ServicingAcquireStatus
{
    Acquired,
    /// <summary>Another holder kept the gate for the whole wait.</summary>
    Busy
}

/// <summary>The outcome of asking for the gate.</summary>
public sealed class ServicingAcquireResult
{
    public ServicingAcquireStatus Status { get; init; }
    /// <summary>When busy: the holder that kept the gate (null if it was freed just then).</summary>
    public ServicingHolder? Holder { get; init; }
    /// <summary>When acquired: disposing it frees the gate.</summary>
    public IDisposable? Lease { get; init; }
}
