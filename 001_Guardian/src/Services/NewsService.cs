/*
 * Passes news reads and read-marking to the server client. Common failures while counting unread
 * items are turned into zero.
 */
using System.Net.Http;
using System.Text.Json;
using Guardian.Clients.GuardianServerService;
using Guardian.Models.News;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public sealed class NewsService : INewsService
{
    private readonly IServerServiceClient _client;
    public NewsService(IServerServiceClient client) => _client = client;

    /// <summary>
    /// The sync flag is passed to the client unchanged.
    /// </summary>
    public Task<List<NewsItem>> GetNewsAsync(bool sync, CancellationToken cancellationToken = default)
    {
        return _client.GetNewsAsync(sync, cancellationToken);
    }

    public Task MarkNewsAsReadAsync(CancellationToken cancellationToken = default)
    {
        return _client.MarkNewsReadAsync(cancellationToken);
    }

    /// <summary>
    /// Server-unreachable, HTTP, JSON and cancellation errors give 0, so callers see no unread news
    /// instead of an exception. Timeouts that surface as TaskCanceledException are included. Any
    /// other exception still propagates.
    /// </summary>
    public async Task<int> GetUnreadNewsCount()
    {
        try
        {
            return await _client.GetUnreadNewsCountAsync();
        }
        catch (Exception ex) when (ex is ServerUnreachableException
                                        or HttpRequestException or JsonException or TaskCanceledException)
        {
            return 0;
        }
    }
}
