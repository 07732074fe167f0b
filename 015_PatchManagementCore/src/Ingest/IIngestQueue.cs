using System.Threading.Channels;

namespace Patch.Management.Core.Ingest;

/// <summary>A queue between the request handlers that take items in and the one service that stores them.</summary>
public interface IIngestQueue<T>
{
    /// <summary>The consuming side.</summary>
    ChannelReader<T> Reader { get; }

    /// <summary>Queues an item; false when the queue is full (or completed) and the item was not taken.</summary>
    bool TryEnqueue(T item);
}

/// <summary>A bounded in-memory <see cref="IIngestQueue{T}"/>: a full queue refuses instead of growing.</summary>
public sealed class IngestQueue<T> : IIngestQueue<T>
{
    public const int DefaultCapacity = 10_000;

    private readonly Channel<T> _channel;

    public IngestQueue() =>
        _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(DefaultCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });

    public ChannelReader<T> Reader => _channel.Reader;

    public bool TryEnqueue(T item) => _channel.Writer.TryWrite(item);
}
