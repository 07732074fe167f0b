using Guardian.Core.Models.NewsItem;
using Guardian.EfCore.Repositories.Interfaces;
using Guardian.Server.Service.Processors.Interfaces;
using Microsoft.AspNetCore.Mvc;

namespace Guardian.Server.Service.Controllers;

/// <summary>The portal's news for the console; refresh fetches the newer ones first (admin pipe only).</summary>
[ApiController]
[AdminPipeOnly]
[Route("[controller]/[action]")]
public class NewsController(INewsProcessor news, IGeneralRepository general) : ControllerBase
{
    [HttpGet]
    public Task<List<NewsItem>> GetEmergencyCyberNews(bool refresh) => news.GetNews(refresh);

    [HttpGet]
    public async Task<IActionResult> MarkExistingNewsAsRead()
    {
        await general.MarkExistingNewsItemAsRead();
        return Ok();
    }

    [HttpGet]
    public Task<int> GetUnreadNewsCount() => general.GetUnreadNewsCount();
}
