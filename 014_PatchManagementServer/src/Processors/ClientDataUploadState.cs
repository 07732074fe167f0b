using System;
using System.Threading;

namespace Patch.Management.Server.Processors;

// Tracks whether client data changed since the last successful upload of the
// catalogue.
//
// A counter rather than a flag: the sender reads Version before it copies the
// catalogue and records that value with Sent, so a change that lands while an
// upload is in flight still counts as pending afterwards.
public sealed class ClientDataUploadState
{
    /// <summary>
    /// _changed counts batches with changes and _sent holds the last version an upload recorded;
    /// they are equal when nothing is pending.
    /// </summary>
    private long _changed;
    private long _sent;

    // Lock-free; readers never wait on the writer.
    public Boolean Pending => Interlocked.Read(in _changed) != Interlocked.Read(in _sent);

    // Bumped once per batch with changes; the sender reads it before it posts.
    public Int64 Version => Interlocked.Read(in _changed);

    public void Changed() => Interlocked.Increment(ref _changed);

    // Never moves backwards, so two overlapping senders leave the larger
    // version recorded.
    public void Sent(Int64 version)
    {
        Int64 seen;

        // The compare-exchange loop retries only while a smaller value is stored; a call with a
        // version at or below the current one changes nothing.
        while ((seen = Interlocked.Read(ref _sent)) < version &&
               Interlocked.CompareExchange(ref _sent, version, seen) != seen)
        {
        }
    }
}
