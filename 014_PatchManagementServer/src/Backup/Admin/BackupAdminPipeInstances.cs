using System;
using System.IO;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>Counts the pipe instances the server holds open. The factory is told whether the
/// instance it creates is the first one, which is the one that must claim the pipe name.
/// </summary>
internal sealed class BackupAdminPipeInstances<T> where T : class, IDisposable
{
    private readonly Func<bool, T> _create;
    private int _owned;
    // Locked rather than interlocked: creation and accounting are one step, and the first-instance
    // flag must be handed to exactly one caller even when an instance is released while another
    // is created.
    private readonly object _gate = new();

    public BackupAdminPipeInstances(Func<bool, T> create) => _create = create ?? throw new ArgumentNullException(nameof(create));

    public int Owned
    {
        get { lock (_gate) return _owned; }
    }

    /// <summary>A fresh instance, marked as the first when no other instance is held.</summary>
    public T Create()
    {
        lock (_gate)
        {
            // The flag is taken before the increment and inside the lock, so exactly one
            // concurrent caller sees true. If the factory throws, the count is not raised.
            var instance = _create(_owned == 0);
            _owned++;
            return instance;
        }
    }

    /// <summary>A fresh instance, or null when the name cannot be created right now.
    /// <para>
    /// An <see cref="IOException"/> or <see cref="UnauthorizedAccessException"/> is treated as an
    /// expected refusal rather than a fault. Any other exception still propagates.
    /// </para></summary>
    public T? TryCreate()
    {
        try
        {
            // Only the listed exceptions become null; the count is unchanged on that path because
            // Create raised before incrementing.
            return Create();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Disposes the instance and removes it from the count.</summary>
    public void Release(T instance)
    {
        // The caller must release each instance once; a second release drives the count below its
        // true value and can hand out the first-instance flag while a holder still exists.
        if (instance is null)
            return;
        lock (_gate)
        {
            // Disposal and the decrement share the lock, so a Create racing this sees either the
            // instance still counted or already closed, never counted-but-closed.
            instance.Dispose();
            _owned--;
        }
    }
}
