using Guardian.Core.Models.NewsItem;
using Guardian.EfCore.Models.General.News;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Processors.Interfaces;
using Serilog;

namespace Guardian.Server.Service.Processors;

/// <summary>
/// The portal's cyber-security news: fetched when the console refreshes them and when the
/// portal's settings say it has news, asking only for those newer than the newest stored one.
/// </summary>
public sealed class NewsProcessor(IGeneralRepository general, PortalCalls portal) : INewsProcessor
{
    public const string Route = "/news";

    private static readonly ILogger Logger = Log.ForContext<NewsProcessor>();

    public async Task<List<NewsItem>> GetNews(bool refresh)
    {
        if (refresh)
        {
            try
            {
                await FetchNews();
            }
            catch (Exception ex)
            {
                // The console still gets the stored news.
                Logger.Warning("News refresh failed: {Message}", ex.Message);
            }
        }
        return (await general.GetNewsData()).OrderByDescending(n => n.NewsDate)
            .Select(n => new NewsItem { id = n.Id, subject = n.Subject, message = n.Message, url = n.Url, date = n.NewsDate })
            .ToList();
    }

    public async Task FetchNews()
    {
        if (!portal.Licensed(null)) return;

        List<News> stored = await general.GetNewsData();
        string since = stored.Count == 0 ? "" : stored.Max(n => n.NewsDate).ToUniversalTime().ToString("o");
        foreach (NewsItem item in await portal.GetJson<List<NewsItem>>(Route, newsFilterDate: since) ?? [])
        {
            await general.AddOrUpdateNews(new News { Subject = item.subject, Message = item.message, Url = item.url!, NewsDate = item.date.ToUniversalTime() });
        }
    }
}
