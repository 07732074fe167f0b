using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Helpers;
using Guardian.Core.Models;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Secrets;
using Guardian.Server.Service.Models.Authentication;
using Serilog;

namespace Guardian.Core.Clients.GaldaTroApiClient;

/// <summary>
/// Client of the portal API (<see cref="GuardianEndpoints.ApiHost"/> plus
/// <see cref="GuardianEndpoints.ApiPath"/>) and of the update mirror. The portal login travels as
/// HTTP basic authentication, and only to the portal and the mirror hosts. With
/// EnableIgnoreProxy the requests bypass the system proxy.
/// </summary>
public class GaldaTroApiClient : IGaldaTroApiClient
{
    /// <summary>Portal route answering a valid login with the account's licence details.</summary>
    public const string AuthenticatePath = "/authenticate";

    /// <summary>Mirror file listing the daily update files of one mirror version.</summary>
    public const string MirrorIndexFile = "index.json";

    private static readonly ILogger _logger = Log.ForContext<GaldaTroApiClient>();
    private static readonly HttpClient ViaProxy = CreateClient(useProxy: true);
    private static readonly HttpClient Direct = CreateClient(useProxy: false);

    private readonly IWritableOptions<CredentialOptions> _credentialOptions;
    private readonly IConfigStore _configStore;

    public GaldaTroApiClient(IWritableOptions<CredentialOptions> credentialOptions, IConfigStore configStore)
    {
        _credentialOptions = credentialOptions;
        _configStore = configStore;
    }

    private string BaseUrl => GuardianEndpoints.ApiHost(_configStore) + GuardianEndpoints.ApiPath(_configStore);

    public async Task<HttpStatusCode> LoginAsync(string? newUsername = null, string? newPassword = null, bool? newEnableIgnoreProxy = null)
    {
        var stored = StoredLogin();
        var username = newUsername ?? stored.Username;
        var password = newPassword ?? stored.Password;
        var ignoreProxy = newEnableIgnoreProxy ?? stored.IgnoreProxy;

        var (status, account) = await AuthenticateAsync(username, password, ignoreProxy);
        if (account == null) return status;

        // The portal's answer is the licence the account holds; it replaces the stored one.
        _credentialOptions.Update(options =>
        {
            options.Username = username!;
            options.Password = password!;
            options.VesselName = account.Vessel_name!;
            options.ExpireDate = account.Expire_date!;
            options.LicenseType = account.License_type;
            options.UtmSubscription = account.Utm_subscription == null ? null! : new UtmSubscription
            {
                Name = account.Utm_subscription.Name!,
                LicenseType = account.Utm_subscription.License_type!,
            };
            var download = options.AntiVirusUpdateEmailSettings?.IdentificationSettings?.DownloadCredentials;
            if (download != null)
            {
                download.Username = username!;
                download.Password = password!;
                download.EnableIgnoreProxy = ignoreProxy;
            }
        });
        return status;
    }

    public async Task<HttpStatusCode> ValidateAsync(string username, string password, bool enableIgnoreProxy)
        => (await AuthenticateAsync(username, password, enableIgnoreProxy)).Status;

    public async Task<HttpResponseMessage?> GetAsync(string url, bool useBaseUrl = false, string newsfilterdate = "")
    {
        var target = useBaseUrl ? BaseUrl + url : url;
        if (!string.IsNullOrEmpty(newsfilterdate))
        {
            target += (target.Contains('?') ? "&" : "?") + "newsfilterdate=" + Uri.EscapeDataString(newsfilterdate);
        }

        try
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Get, target), StoredLogin());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _logger.Warning("GET {Url} failed: {Message}", target, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Saves the body as <paramref name="fileName"/> in <paramref name="downloadFolder"/>. The file
    /// is written under a temporary name and moved into place only when complete, so a failed
    /// download leaves an earlier copy untouched. With <paramref name="checkExists"/> an existing
    /// copy is only replaced when the server has a newer one (If-Modified-Since); when it has not,
    /// the copy's write time is renewed.
    /// </summary>
    public async Task<DownloadOutcome> GetFileAsync(string url, string fileName, string downloadFolder,
        bool checkExists = true, bool useBaseUrl = false)
    {
        if (!ContainedPath.TryResolve(downloadFolder, fileName, out var target))
        {
            _logger.Warning("Download of {Url} refused: {FileName} leads out of {Folder}", url, fileName, downloadFolder);
            return DownloadOutcome.Refused;
        }

        var request = new HttpRequestMessage(HttpMethod.Get, useBaseUrl ? BaseUrl + url : url);
        if (checkExists && System.IO.File.Exists(target))
        {
            request.Headers.IfModifiedSince = System.IO.File.GetLastWriteTimeUtc(target);
        }

        try
        {
            using var response = await SendAsync(request, StoredLogin(), HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                // The server confirmed the copy as current, so it counts as fetched now.
                System.IO.File.SetLastWriteTimeUtc(target, DateTime.UtcNow);
                return DownloadOutcome.Completed;
            }
            if (response.StatusCode == HttpStatusCode.NotFound) return DownloadOutcome.Stalled;
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("Download of {Url} answered {Status}", request.RequestUri, (int)response.StatusCode);
                return DownloadOutcome.HttpError;
            }

            await SaveAsync(response, target);
            return DownloadOutcome.Completed;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            _logger.Warning("Download of {Url} failed: {Message}", request.RequestUri, ex.Message);
            return DownloadOutcome.LinkDown;
        }
    }

    /// <summary>
    /// Downloads the file unless the server still holds <paramref name="etag"/>. Returns the ETag
    /// of the copy now on disk: the given one when unchanged, the server's new one after a
    /// download, and an empty string when the download failed.
    /// </summary>
    public async Task<string> GetFileWithETagAsync(string url, string fileName, string downloadFolder,
        string? etag = null, bool useBaseUrl = false)
    {
        if (!ContainedPath.TryResolve(downloadFolder, fileName, out var target)) return string.Empty;

        var request = new HttpRequestMessage(HttpMethod.Get, useBaseUrl ? BaseUrl + url : url);
        if (!string.IsNullOrEmpty(etag) && System.IO.File.Exists(target)
            && EntityTagHeaderValue.TryParse(etag, out var tag))
        {
            request.Headers.IfNoneMatch.Add(tag);
        }

        try
        {
            using var response = await SendAsync(request, StoredLogin(), HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.NotModified) return etag!;
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("Download of {Url} answered {Status}", request.RequestUri, (int)response.StatusCode);
                return string.Empty;
            }

            await SaveAsync(response, target);
            return response.Headers.ETag?.ToString() ?? string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            _logger.Warning("Download of {Url} failed: {Message}", request.RequestUri, ex.Message);
            return string.Empty;
        }
    }

    public async Task<HttpResponseMessage?> PostAsync(string url, StringContent content, int totalParts, int partId,
        string sha256, string filename, string? timeStamp = null, string? hostname = null, bool useBaseUrl = false)
    {
        var form = new MultipartFormDataContent
        {
            { content, "file", filename },
            { new StringContent(totalParts.ToString()), "totalParts" },
            { new StringContent(partId.ToString()), "partId" },
            { new StringContent(sha256 ?? string.Empty), "sha256" },
            { new StringContent(filename ?? string.Empty), "filename" },
        };
        if (timeStamp != null) form.Add(new StringContent(timeStamp), "timeStamp");
        if (hostname != null) form.Add(new StringContent(hostname), "hostname");

        return await PostFormAsync(useBaseUrl ? BaseUrl + url : url, form);
    }

    public Task<HttpResponseMessage?> PostUpdateAsync(string url, FormUrlEncodedContent content)
        => PostFormAsync(url, content);

    /// <summary>
    /// The mirror's list of daily files for <paramref name="mirrorVersion"/>, read with the given
    /// login; empty when the mirror refuses the login or cannot be read.
    /// </summary>
    public async Task<List<DailyManifest>> ValidateToGetIndex(string username, string password, string mirrorVersion)
    {
        var url = $"{GuardianEndpoints.MirrorHost(_configStore)}/{mirrorVersion}/{MirrorIndexFile}";
        try
        {
            using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), (username, password, StoredLogin().IgnoreProxy));
            if (!response.IsSuccessStatusCode)
            {
                _logger.Warning("Mirror index {Url} answered {Status}", url, (int)response.StatusCode);
                return new List<DailyManifest>();
            }

            var body = await response.Content.ReadAsStringAsync();
            if (!JsonDefaults.TryDeserialize<List<DailyManifest>>(body, out var index, out var problem))
            {
                _logger.Warning("Mirror index {Url} unreadable: {Problem}", url, problem);
            }
            return index ?? new List<DailyManifest>();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.Warning("Mirror index {Url} failed: {Message}", url, ex.Message);
            return new List<DailyManifest>();
        }
    }

    /// <summary>
    /// Asks the portal for the account behind the login. The account comes back only with a
    /// success status; an unreachable portal gives 503.
    /// </summary>
    private async Task<(HttpStatusCode Status, Authenticate? Account)> AuthenticateAsync(string? username, string? password, bool ignoreProxy)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return (HttpStatusCode.Unauthorized, null);
        }

        var url = BaseUrl + AuthenticatePath;
        try
        {
            using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Get, url), (username, password, ignoreProxy));
            if (!response.IsSuccessStatusCode) return (response.StatusCode, null);

            var body = await response.Content.ReadAsStringAsync();
            if (!JsonDefaults.TryDeserialize<Authenticate>(body, out var account, out var problem) || account == null)
            {
                _logger.Warning("Portal login answer unreadable: {Problem}", problem ?? "null body");
                return (HttpStatusCode.BadGateway, null);
            }
            return (response.StatusCode, account);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.Warning("Portal login at {Url} failed: {Message}", url, ex.Message);
            return (HttpStatusCode.ServiceUnavailable, null);
        }
    }

    private async Task<HttpResponseMessage?> PostFormAsync(string url, HttpContent content)
    {
        try
        {
            return await SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = content }, StoredLogin());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _logger.Warning("POST {Url} failed: {Message}", url, ex.Message);
            return null;
        }
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        (string? Username, string? Password, bool IgnoreProxy) login,
        HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead)
    {
        if (!string.IsNullOrEmpty(login.Username) && !string.IsNullOrEmpty(login.Password)
            && request.RequestUri != null && IsOwnHost(request.RequestUri))
        {
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{login.Username}:{login.Password}"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
        }
        return (login.IgnoreProxy ? Direct : ViaProxy).SendAsync(request, completion);
    }

    private bool IsOwnHost(Uri uri)
        => SameHost(uri, GuardianEndpoints.ApiHost(_configStore)) || SameHost(uri, GuardianEndpoints.MirrorHost(_configStore));

    private static bool SameHost(Uri uri, string? baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var own)
           && string.Equals(uri.Host, own.Host, StringComparison.OrdinalIgnoreCase) && uri.Port == own.Port;

    /// <summary>The stored portal login (<see cref="CredentialOptionsExtensions.PortalLogin"/>) and its proxy choice.</summary>
    private (string? Username, string? Password, bool IgnoreProxy) StoredLogin()
    {
        var options = _credentialOptions?.Value;
        var (username, password) = options.PortalLogin();
        return (username, password, options?.AntiVirusUpdateEmailSettings?.IdentificationSettings?.DownloadCredentials?.EnableIgnoreProxy == true);
    }

    private static async Task SaveAsync(HttpResponseMessage response, string target)
    {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
        var partial = target + ".part";
        await using (var file = System.IO.File.Create(partial))
        {
            await response.Content.CopyToAsync(file);
        }
        System.IO.File.Move(partial, target, overwrite: true);
    }

    private static HttpClient CreateClient(bool useProxy)
        => new(new SocketsHttpHandler { UseProxy = useProxy, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
}
