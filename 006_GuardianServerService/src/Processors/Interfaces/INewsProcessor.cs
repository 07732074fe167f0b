using Guardian.Core.Models.NewsItem;

namespace Guardian.Server.Service.Processors.Interfaces;

/// <summary>The portal's cyber-security news, kept in the database for the console.</summary>
public interface INewsProcessor
{
    /// <summary>The stored news; with <paramref name="refresh"/> the portal's newer news are fetched first.</summary>
    Task<List<NewsItem>> GetNews(bool refresh);

    /// <summary>Stores the portal's news newer than the newest stored one.</summary>
    Task FetchNews();
}
