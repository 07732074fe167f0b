/*
 * News items, a mark-as-read call and the unread count; only the count takes no token.
 */
using Guardian.Models.News;

namespace Guardian.Services.Interfaces
{
    public interface INewsService
    {
        Task<List<NewsItem>> GetNewsAsync(bool sync, CancellationToken cancellationToken = default);

        Task MarkNewsAsReadAsync(CancellationToken cancellationToken = default);

        Task<int> GetUnreadNewsCount();
    }
}
