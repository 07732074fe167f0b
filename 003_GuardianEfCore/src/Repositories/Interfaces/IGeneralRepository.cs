/*
 * Data access for awareness content and news items. For news it can also mark existing items as
 * read and count unread ones.
 */
using Guardian.EfCore.Models.General.Awareness;
using Guardian.EfCore.Models.General.News;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IGeneralRepository
{
  Task<List<Awareness>> GetAwarenessData();
  Task AddorUpdateAwarenessData(Awareness awareness);
  Task RemoveAwarenessData(Awareness awareness);

  Task<List<News>> GetNewsData();
  Task AddOrUpdateNews(News news);
  Task RemoveNewsData(News news);
  Task MarkExistingNewsItemAsRead();
  Task<int> GetUnreadNewsCount();
}
