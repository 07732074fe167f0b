namespace Patch.Management.Server.Database;

/// <summary>
/// Signalled once the main database is provisioned and migrated; the services that use it wait for
/// it, and the LAN API answers 503 until then. Once signalled it stays so.
/// </summary>
public class DbReadyState
{
    /// <summary>
    /// Asynchronous continuations keep the waiters off the thread that calls Signal.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool IsReady => _ready.Task.IsCompletedSuccessfully;

    /// <summary>The token cancels only this wait, never the ready state.</summary>
    public Task WaitAsync(CancellationToken ct) =>
        _ready.Task.IsCompletedSuccessfully ? Task.CompletedTask : _ready.Task.WaitAsync(ct);

    public void Signal() => _ready.TrySetResult(true);
}
