using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Helpers;

/// <summary>
/// Answers a repeated lookup without a second round trip: an answer computed for a server version
/// is reused while that version stands, for a bounded number of seconds. A caller may be told
/// <i>refresh</i>, which abandons a cached answer; an answer in flight is shared rather than asked
/// again. Without a version nothing is kept once the answer is in.
/// </summary>
public sealed class VersionedCache<TKey, TValue>(TimeSpan? maxAge = null, TimeProvider? clock = null)
{
    private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromSeconds(30);
    private readonly TimeSpan _maxAge = maxAge ?? DefaultMaxAge;
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly object _gate = new();
    private readonly Dictionary<TKey, Entry> _entries = new();
    private string? _version;

    public Task<TValue> GetAsync(TKey key, string? version, bool refresh, Func<Task<TValue>> fetch, CancellationToken cancellationToken = default)
    {
        Task<TValue> task;
        TaskCompletionSource<TValue>? started = null;

        lock (_gate)
        {
            // A change of version, to or from null included, drops every entry, even one still in
            // flight. That fetch still answers its own callers but is no longer stored.
            if (!string.Equals(version, _version, StringComparison.Ordinal))
            {
                _entries.Clear();
                _version = version;
            }

            if (refresh || !_entries.TryGetValue(key, out var entry) || IsExpired(entry))
            {
                // Continuations run asynchronously, so SetResult does not run waiters' code inline
                // inside RunAsync.
                started = new TaskCompletionSource<TValue>(TaskCreationOptions.RunContinuationsAsynchronously);
                task = started.Task;
                // A StoredAt of 0 marks an entry in flight. IsExpired only expires completed
                // tasks, so callers keep sharing an answer still in flight.
                _entries[key] = new Entry(task, 0);
            }
            else
            {
                task = entry.Task;
            }
        }

        // The fetch starts outside the lock, so other callers are not held up while it runs.
        if (started != null)
            _ = RunAsync(key, version, started, fetch);

        // Cancelling ends only this caller's wait. The fetch goes on for everyone else.
        return task.WaitAsync(cancellationToken);
    }

    private bool IsExpired(Entry entry) => entry.Task.IsCompleted && _clock.GetElapsedTime(entry.StoredAt) >= _maxAge;

    private async Task RunAsync(TKey key, string? version, TaskCompletionSource<TValue> started, Func<Task<TValue>> fetch)
    {
        TValue value;
        try
        {
            value = await fetch().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The entry is removed before the task faults, so failures are never cached and the
            // next call fetches again.
            Forget(key, started.Task);
            started.SetException(ex);
            // Reading Exception marks it observed, in case no caller is still waiting.
            _ = started.Task.Exception;
            return;
        }

        if (version != null)
        {
            lock (_gate)
            {
                // The reference check keeps a refresh or a version change made in the meantime
                // from being overwritten.
                if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current.Task, started.Task))
                    _entries[key] = new Entry(started.Task, _clock.GetTimestamp());
            }
        }
        else
        {
            // Without a version, callers share the answer only while it is in flight.
            Forget(key, started.Task);
        }

        // The result is set after the entry is updated, so a waiter that calls again finds the
        // stored answer.
        started.SetResult(value);
    }

    private void Forget(TKey key, Task<TValue> task)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry) && ReferenceEquals(entry.Task, task))
                _entries.Remove(key);
        }
    }

    private readonly record struct Entry(Task<TValue> Task, long StoredAt);
}
