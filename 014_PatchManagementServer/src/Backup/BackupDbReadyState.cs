/*
 * A one-shot readiness signal: the TaskCompletionSource completes once on Signal and never resets.
 * The separate failed flag can be set and cleared independently. Waiters' continuations run
 * asynchronously, off the thread that calls Signal.
 */
namespace Patch.Management.Server.Backup;

public sealed class BackupDbReadyState
{
    private readonly System.Threading.Tasks.TaskCompletionSource<bool> _ready = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile bool _failed;

    public bool IsReady => _ready.Task.IsCompletedSuccessfully;

    public bool Failed => _failed;

    public System.Threading.Tasks.Task WaitAsync(System.Threading.CancellationToken ct)
    {
        // Once ready, this returns a completed task. Otherwise, cancelling ct abandons only this
        // caller's wait, not the shared task.
        return _ready.Task.IsCompletedSuccessfully ? System.Threading.Tasks.Task.CompletedTask : _ready.Task.WaitAsync(ct);
    }

    public void Signal()
    {
        _failed = false; // a recovered bootstrap supersedes a prior threshold crossing
        _ready.TrySetResult(true);
    }

    public void MarkFailed()
    {
        _failed = true;
    }
}
