using System.Threading.Channels;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Database;
using Microsoft.Extensions.Hosting;
using Serilog;
using EsetClient = Guardian.EfCore.Models.Eset.Client;

namespace Guardian.Server.Service.Ingest;

/// <summary>
/// Client log uploads wait here and are written one after another into the server log store, so
/// a burst of uploads neither holds the clients' requests open nor crowds the database.
/// </summary>
public sealed class LogIngestQueue : BackgroundService
{
    /// <summary>Uploads held at most; past that the upload is refused and the client retries.</summary>
    public const int Capacity = 1000;

    private readonly ILogger _logger = Log.ForContext<LogIngestQueue>();
    private readonly Channel<(EsetClient Logs, string HostName, string IpAddress)> _queue =
        Channel.CreateBounded<(EsetClient, string, string)>(new BoundedChannelOptions(Capacity) { SingleReader = true });
    private readonly IServerLogRepository _repository;
    private readonly DbReadyState _dbReady;
    private int _pending;

    public LogIngestQueue(IServerLogRepository repository, DbReadyState dbReady)
    {
        _repository = repository;
        _dbReady = dbReady;
    }

    /// <summary>False when the queue is full or no longer takes uploads.</summary>
    public bool TryEnqueue(EsetClient logs, string hostName, string ipAddress)
    {
        Interlocked.Increment(ref _pending);
        if (_queue.Writer.TryWrite((logs, hostName, ipAddress))) return true;
        Interlocked.Decrement(ref _pending);
        return false;
    }

    /// <summary>
    /// Stops taking uploads and waits up to <paramref name="timeout"/> until the queued ones are
    /// written.
    /// </summary>
    public async Task DrainAsync(TimeSpan timeout)
    {
        _queue.Writer.TryComplete();
        DateTime deadline = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _dbReady.WaitAsync(stoppingToken);
        await foreach ((EsetClient logs, string hostName, string ip) in _queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                await _repository.AppendClientLogs(logs, hostName, ip);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Logs of {Host} could not be stored", hostName);
            }
            finally
            {
                Interlocked.Decrement(ref _pending);
            }
        }
    }
}
