using System.IO;
using System.Net.Http;

namespace Guardian.Core.Helpers.Connections.Webrequest;

public class WebRequestHelper : IWebRequestHelper
{
    private static readonly HttpClient SharedClient = new();

    private readonly HttpClient _httpClient;

    /// <summary>Without a client, one shared by every instance is used.</summary>
    public WebRequestHelper(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedClient;
    }

    /// <summary>
    /// The body is streamed as it arrives. A reply other than 2xx throws <see cref="HttpRequestException"/>,
    /// so an error page is never taken for the file.
    /// </summary>
    public async Task<Stream> GetResponseStreamAsync(string url, CancellationToken ct = default)
    {
        var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        try
        {
            response.EnsureSuccessStatusCode();
            // Disposing the returned stream releases the connection.
            return await response.Content.ReadAsStreamAsync(ct);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
}
