using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Core.Clients;

/// <summary>
/// Sends the requests over one <see cref="HttpClient"/>. Credentials go out as a bearer token; JSON
/// uses <see cref="JsonOptions.Default"/>.
/// </summary>
public class HttpClientService : IHttpClientService
{
    public const string VersionHeader = "X-PM-Version";
    public const string HostnameHeader = "X-PM-Hostname";

    // What the platform last said about the credentials. Shared by every instance: typed HTTP clients
    // are made per use, while the platform's word holds for the whole process.
    private static volatile bool _authorized;
    private static volatile bool _apiAccess;

    private readonly HttpClient _http;

    public HttpClientService(HttpClient http) => _http = http;

    public bool AuthorizationIsValid() => _authorized;

    public bool GetApiAccessFlag() => _apiAccess;

    public Task<HttpResponseMessage> GetAsync(string url, Credentials? credentials) =>
        SendObservedAsync(Request(HttpMethod.Get, url, credentials), default);

    public Task<HttpResponseMessage> PostAsync(string url, HttpContent content, Credentials? credentials)
    {
        var request = Request(HttpMethod.Post, url, credentials);
        request.Content = content;
        return SendObservedAsync(request, default);
    }

    public Task<HttpResponseMessage> SendAsync(CloudRequest cloudRequest, Credentials? credentials, CancellationToken ct = default)
    {
        var request = Request(cloudRequest.Method, cloudRequest.Url, credentials);
        if (cloudRequest.Body is not null)
        {
            request.Content = new ByteArrayContent(cloudRequest.Body);
            if (cloudRequest.ContentType is not null)
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(cloudRequest.ContentType);
        }
        return SendObservedAsync(request, ct);
    }

    public async Task<T?> GetTAsync<T>(string url, Credentials? credentials, string version, string hostname)
    {
        var request = Request(HttpMethod.Get, url, credentials);
        if (!string.IsNullOrEmpty(version)) request.Headers.Add(VersionHeader, version);
        if (!string.IsNullOrEmpty(hostname)) request.Headers.Add(HostnameHeader, hostname);
        using var response = await SendCheckedAsync(request);
        return await ReadAsync<T>(response);
    }

    public async Task<ConditionalResult<T>> GetConditionalAsync<T>(string url, Credentials? credentials, string? ifNoneMatch)
    {
        var request = Request(HttpMethod.Get, url, credentials);
        if (!string.IsNullOrEmpty(ifNoneMatch)) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        using var response = await SendCheckedAsync(request);
        if (response.StatusCode == HttpStatusCode.NotModified)
            return new ConditionalResult<T>(true, default, ifNoneMatch);
        return new ConditionalResult<T>(false, await ReadAsync<T>(response), response.Headers.ETag?.ToString());
    }

    public async Task<T?> PostTAsync<T>(string url, object body, Credentials? credentials)
    {
        var request = Request(HttpMethod.Post, url, credentials);
        request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions.Default);
        using var response = await SendCheckedAsync(request);
        return await ReadAsync<T>(response);
    }

    public async Task<bool> PostStatusAsync(string url, StatusRequest statusRequest)
    {
        using var response = await _http.PostAsJsonAsync(url, statusRequest, JsonOptions.Default);
        return response.IsSuccessStatusCode;
    }

    public async Task<FileDownloadResult> DownloadFileWithStatusAsync(string url, string filePath)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode)
            return new FileDownloadResult(false, response.StatusCode == HttpStatusCode.NotFound);
        await using (var file = File.Create(filePath))
            await response.Content.CopyToAsync(file);
        return new FileDownloadResult(true, false);
    }

    private static HttpRequestMessage Request(HttpMethod method, string url, Credentials? credentials)
    {
        var request = new HttpRequestMessage(method, url);
        if (credentials is { Scheme: CredentialScheme.ServiceSecret, Secret: { Length: > 0 } secret })
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        return request;
    }

    /// <summary>
    /// Sends, and takes note of what the main API (<see cref="PmEndpoints.ApiBase"/>) answered to a
    /// request carrying credentials: 401 withdraws the authorization, 403 the API access, a success or
    /// redirect gives both. A plane with an address of its own has its own authorization and is not noted.
    /// </summary>
    private async Task<HttpResponseMessage> SendObservedAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var response = await _http.SendAsync(request, ct);
        var apiBase = PmEndpoints.ApiBase;
        if (request.Headers.Authorization is not null
            && (apiBase.Length == 0 || request.RequestUri?.OriginalString.StartsWith(apiBase, StringComparison.OrdinalIgnoreCase) == true))
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                    _authorized = false;
                    break;
                case HttpStatusCode.Forbidden:
                    _authorized = true;
                    _apiAccess = false;
                    break;
                case < HttpStatusCode.BadRequest:
                    _authorized = true;
                    _apiAccess = true;
                    break;
            }
        }
        return response;
    }

    /// <summary>
    /// Sends and sorts the failures: no answer is a link failure, 401 and 403 are refused credentials,
    /// any other error status throws <see cref="HttpRequestException"/>. 304 passes.
    /// </summary>
    private async Task<HttpResponseMessage> SendCheckedAsync(HttpRequestMessage request)
    {
        HttpResponseMessage response;
        try
        {
            response = await SendObservedAsync(request, default);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            throw new AuthorizeFailedException($"{request.RequestUri} could not be reached: {e.Message}", true, e);
        }
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            response.Dispose();
            throw new AuthorizeFailedException($"{request.RequestUri} refused the credentials ({(int)response.StatusCode})", false);
        }
        if (response.StatusCode != HttpStatusCode.NotModified && !response.IsSuccessStatusCode)
        {
            response.Dispose();
            throw new HttpRequestException($"{request.RequestUri} answered {(int)response.StatusCode}", null, response.StatusCode);
        }
        return response;
    }

    /// <summary>The parsed body; an empty body gives the default.</summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(body) ? default : JsonSerializer.Deserialize<T>(body, JsonOptions.Default);
    }
}
