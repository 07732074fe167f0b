using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Core.Clients.Interface;

/// <summary>
/// HTTP calls to the platform (with credentials) and to the Patch Management server. The typed calls
/// throw <see cref="AuthorizeFailedException"/> when the address cannot be reached or refuses the
/// credentials.
/// </summary>
public interface IHttpClientService
{
    Task<HttpResponseMessage> GetAsync(string url, Credentials? credentials);

    Task<HttpResponseMessage> PostAsync(string url, HttpContent content, Credentials? credentials);

    Task<HttpResponseMessage> SendAsync(CloudRequest request, Credentials? credentials, CancellationToken ct = default);

    /// <summary>GETs and parses the body; a non-empty version and host name go along as headers.</summary>
    Task<T?> GetTAsync<T>(string url, Credentials? credentials, string version, string hostname);

    /// <summary>GETs with If-None-Match when an ETag is given.</summary>
    Task<ConditionalResult<T>> GetConditionalAsync<T>(string url, Credentials? credentials, string? ifNoneMatch);

    /// <summary>POSTs <paramref name="body"/> as JSON and parses the answer.</summary>
    Task<T?> PostTAsync<T>(string url, object body, Credentials? credentials);

    /// <summary>POSTs a status report as JSON; true on a 2xx answer.</summary>
    Task<bool> PostStatusAsync(string url, StatusRequest statusRequest);

    /// <summary>Downloads <paramref name="url"/> to <paramref name="filePath"/>.</summary>
    Task<FileDownloadResult> DownloadFileWithStatusAsync(string url, string filePath);

    /// <summary>
    /// True once the platform has taken this server's credentials, until it answers a request that
    /// carries them with 401.
    /// </summary>
    bool AuthorizationIsValid();

    /// <summary>
    /// True once the platform has served a request that carries the credentials, until it refuses one
    /// with 403 (authorized, but without access to the API).
    /// </summary>
    bool GetApiAccessFlag();
}
