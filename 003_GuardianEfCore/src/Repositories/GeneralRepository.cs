/*
 * Manages awareness and news records in GeneralContext. Every public and private method opens its
 * own scope and context, so helpers such as GetNewsData, GetNewsItem and Update run against
 * contexts separate from their callers, and each save commits on its own. News upserts match on
 * subject, message and news date rather than on Id, and they keep the stored creation time and
 * read flag when a match exists. Marking news as read goes through the private Update one item at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Guardian.EfCore.Context;
using Guardian.EfCore.Models.General.Awareness;
using Guardian.EfCore.Models.General.News;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    public class GeneralRepository(IServiceScopeFactory scopeFactory) : IGeneralRepository
    {
        private readonly IServiceScopeFactory _scopeFactory = scopeFactory;

        /// <summary>
        /// Get all awareness data
        /// </summary>
        public async Task<List<Awareness>> GetAwarenessData()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            return await context.AwarenessData.AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Update one of the awareness data
        /// </summary>
        public async Task AddorUpdateAwarenessData(Awareness awareness)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            // The key is the portal's id, never generated, so a new row must be added.
            if (await context.AwarenessData.AsNoTracking().AnyAsync(a => a.Id == awareness.Id))
                _ = context.Update(awareness);
            else
                _ = await context.AddAsync(awareness);
            _ = await context.SaveChangesAsync();
            _ = context.Entry(awareness).State = EntityState.Detached;
        }

        /// <summary>
        /// Remove one of the awareness data
        /// </summary>
        public async Task RemoveAwarenessData(Awareness awareness)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            // Remove attaches the passed object as Deleted, so only its key needs to match a
            // stored row.
            _ = context.Remove(awareness);
            _ = await context.SaveChangesAsync();
            _ = context.Entry(awareness).State = EntityState.Detached;
        }

        /// <summary>
        /// Get all information regarding News
        /// </summary>
        public async Task<List<News>> GetNewsData()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            return await context.NewsData.AsNoTracking().ToListAsync();
        }

        /// <summary>
        /// Obtain current News Items that have not been read
        /// </summary>
        /// <returns></returns>
        public async Task<int> GetUnreadNewsCount()
        {
            try
            {
                List<News> newsList = await GetNewsData();
                // Counts on the client after loading all news; any exception from the load is
                // written to the console and reported as zero unread.
                return (newsList).Count(a => !a.IsRead);
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return 0;
            }
        }

        /// <summary>
        /// Mark the existing News items in the client database as read
        /// </summary>
        public async Task MarkExistingNewsItemAsRead()
        {
            // This read uses its own scope, and its Ids are then used to filter the same table
            // again in the new context below.
            List<News> newsItems = await GetNewsData();

            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            // The list holds only rows whose Id appears in the first read, so items inserted
            // between the two reads are not included.
            List<News> newList = [.. context.NewsData.AsNoTracking().Where(b => (newsItems).Select(c => c.Id).ToList().Contains(b.Id))];
            foreach (News item in newList)
            {
                item.IsRead = true;
                item.ModifiedAt = DateTime.UtcNow;
                // Each item is saved by Update in its own scope and save, so items processed
                // before a failure stay marked read.
                await Update(item);
            }
        }

        /// <summary>
        /// Add or update a News item
        /// </summary>
        public async Task AddOrUpdateNews(News news)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            news.ModifiedAt = DateTime.UtcNow;

            // Looks up an existing item by exact subject, message and news date rather than by Id,
            // so an incoming item matches a stored one whatever Id it carries.
            News? existingNewsItem = await GetNewsItem(news.Subject, news.Message, news.NewsDate);
            if (existingNewsItem == null)
            {
                news.CreatedAt = DateTime.UtcNow;
                _ = await context.AddAsync(news);
            }
            else
            {
                // Copying Id, CreatedAt and IsRead from the stored row keeps a re-sent item from
                // resetting them; a stored IsRead of true stays true even if the incoming item
                // says false.
                news.Id = existingNewsItem.Id;
                news.CreatedAt = existingNewsItem.CreatedAt;
                news.IsRead = existingNewsItem.IsRead;
                _ = context.Update(news);
            }
            _ = await context.SaveChangesAsync();
            _ = context.Entry(news).State = EntityState.Detached;
        }

        /// <summary>
        /// Remove a News item
        /// </summary>
        public async Task RemoveNewsData(News news)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            _ = context.Remove(news);
            _ = await context.SaveChangesAsync();
            _ = context.Entry(news).State = EntityState.Detached;
        }

        /// <summary>
        /// Update News Item in the Database
        /// </summary>
        /// <param name="news"></param>
        private async Task Update(News news)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            // The query task's Result is read below before the save, so the method waits for the
            // lookup to finish.
            Task<News?> existingNews = context.NewsData.AsNoTracking().Where(a => a.Id.Equals(news.Id)).FirstOrDefaultAsync();
            // ModifiedAt is set again here, replacing the value MarkExistingNewsItemAsRead
            // assigned just before the call.
            news.ModifiedAt = DateTime.UtcNow;

            // When no row has news.Id, nothing is staged, so the save below writes nothing and the
            // item is not inserted.
            if (existingNews.Result != null)
            {
                _ = context.Update(news);
            }

            _ = await context.SaveChangesAsync();
            _ = context.Entry(news).State = EntityState.Detached;
        }

        /// <summary>
        /// Get the new entry item from the database
        /// </summary>
        /// <param name="subject"></param>
        /// <param name="message"></param>
        /// <param name="newsDate"></param>
        private async Task<News?> GetNewsItem(string subject, string message, DateTime newsDate)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            GeneralContext context = scope.ServiceProvider.GetRequiredService<GeneralContext>();
            // All three fields must match exactly. With several matches the query has no ordering,
            // so which one is returned is not fixed; the result is null when nothing matches.
            return await context.NewsData.AsNoTracking()
                .Where(a => a.Subject.Equals(subject) && a.Message.Equals(message) && a.NewsDate.Equals(newsDate))
                .FirstOrDefaultAsync();
        }
    }
}
