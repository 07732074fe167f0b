using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core;
using Patch.Management.Core.Clients;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Helpers.Credentials;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Models.Api.PackageDetails;
using Patch.Management.EFCore.Clients.Interface;
using Patch.Management.EFCore.Repositories.Interface;

namespace Patch.Management.EFCore.Clients;

/// <summary>
/// Public calls catch their own exceptions and report failure as null or NoAnswer. Callers never
/// see an exception.
/// </summary>
public class ApiWebClientService : IApiWebClientService
{
    private readonly ICredentialsHelper _credentialsHelper;
    private readonly IHttpClientService _httpClientService;
    private readonly ISettingsRepository _settingsRepository;
    private readonly ILogger<ApiWebClientService> _logger;

    private static string ApiBaseUrl => PmEndpoints.ApiBase;

    // The last GetAuthorization failure, exposed to the caller for reporting.
    public AuthorizeFailedException? LastAuthorizeFailure { get; private set; }

    // GetPackages cache: single slot with the ETag of the last response, guarded by a lock;
    // replaced only when the platform answers with new content.
    private readonly object      _packagesGate = new();
    /// <summary>
    /// The ETag is only meaningful together with _packages. Both are always written under
    /// _packagesGate.
    /// </summary>
    private string?              _packagesEtag;
    private PackageResponse?     _packages;

    public ApiWebClientService(
        ISettingsRepository settingsRepository,
        ICredentialsHelper credentialsHelper,
        IHttpClientService httpClientService,
        ILogger<ApiWebClientService> logger)
    {
        _httpClientService = httpClientService;
        _settingsRepository = settingsRepository;
        _logger = logger;
        _credentialsHelper = credentialsHelper;
    }

    /// <summary>
    /// Authorizes this machine at the platform. On failure returns null and keeps an
    /// AuthorizeFailedException in LastAuthorizeFailure.
    /// </summary>
    public async Task<AuthorizationResponse?> GetAuthorization()
    {
        // Cleared first so that a success does not leave an earlier failure visible.
        LastAuthorizeFailure = null;
        try
        {
            if (!CheckCredentialsIfExist("GetAuthorization")) return null;
            await _settingsRepository.GetSettings();

            var destination = ApiBaseUrl + "/authorize";

            var dnsHostName = Dns.GetHostName();
            // If both the DNS name and COMPUTERNAME are empty, the host name passed on may be
            // null.
            if (string.IsNullOrEmpty(dnsHostName))
                dnsHostName = Environment.GetEnvironmentVariable("COMPUTERNAME");

            return await _httpClientService.GetTAsync<AuthorizationResponse>(destination,
                    _credentialsHelper.GetCredentials(),
                    Assembly.GetExecutingAssembly().GetName().Version!.ToString(),
                    dnsHostName!);
        }
        catch (AuthorizeFailedException afe) when (afe.IsLinkFailure)
        {
            // Link failures are logged at Debug only. Any other exception logs a warning and
            // leaves LastAuthorizeFailure null unless it is itself an AuthorizeFailedException.
            LastAuthorizeFailure = afe;
            _logger.LogDebug("GetAuthorization: {Reason}", afe.Message);
            return null;
        }
        catch (Exception e)
        {
            LastAuthorizeFailure = e as AuthorizeFailedException;
            _logger.LogWarning("GetAuthorization failed: {Reason}", e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads the complete package catalogue with a conditional GET: on 304 the previously parsed response is
    /// returned, otherwise the cache and its ETag are replaced.
    /// </summary>
    public async Task<PackageResponse?> GetPackages()
    {
        try
        {
            if (!CheckCredentialsIfExist("GetPackages")) return null;

            var destination = ApiBaseUrl + "/package";

            string? ifNoneMatch;
            PackageResponse? cached;
            lock (_packagesGate)
            {
                // An ETag is sent only when there is a cached body. A 304 with nothing cached
                // would leave nothing to return.
                ifNoneMatch = _packages is null ? null : _packagesEtag;
                cached = _packages;
            }
            // The request runs outside the lock. Concurrent callers may each fetch, and the last
            // one to finish fills the slot.
            var conditional = await _httpClientService.GetConditionalAsync<PackageResponse>(
                destination, _credentialsHelper.GetCredentials(), ifNoneMatch);

            // A 304 with no cache falls through and stores conditional.Value in the slot.
            if (conditional.NotModified && cached is not null)
            {
                _logger.LogInformation("GetPackages: not modified (304)");
                return cached;
            }

            lock (_packagesGate)
            {
                _packages = conditional.Value;
                // A null response also drops the ETag, so a later call asks unconditionally.
                _packagesEtag = conditional.Value is null ? null : conditional.Etag;
            }
            return conditional.Value;
        }
        catch (Exception e)
        {
            _logger.LogError("GetPackages Failed : " + e.Message);
            return null;
        }
    }

    /// <summary>Reads one package with its files. Returns null when it has no data or on any error.</summary>
    public async Task<PackageDetailsResponse?> GetPackageDetails(string id)
    {
        try
        {
            if (!CheckCredentialsIfExist("GetPackageDetails")) return null;
            await _settingsRepository.GetSettings();

            var destination = ApiBaseUrl + "/package/" + id;

            var result = await _httpClientService.GetTAsync<PackageDetailsResponse>(
                destination, _credentialsHelper.GetCredentials(), "", "");

            // A response with null data is treated the same as no response.
            if (result?.data is null) return null;

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError("GetPackageDetails Failed : " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Posts how a package attempt went to the platform. NoAnswer when there are no credentials or the
    /// platform could not be reached.
    /// </summary>
    public async Task<PackageStatusPostResult> PostPackageStatus(StatusRequest statusRequest)
    {
        try
        {
            if (!CheckCredentialsIfExist("PostPackageStatus")) return PackageStatusPostResult.NoAnswer;

            // Only the first ClientResults entry names the package. An empty list throws and ends
            // as NoAnswer. Escaping keeps an id containing '/' in one path segment.
            var destination = ApiBaseUrl + "/package/" + Uri.EscapeDataString(statusRequest.ClientResults[0].Id ?? string.Empty) + "/status";

            var json = JsonSerializer.Serialize(statusRequest, JsonOptions.Default);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClientService.PostAsync(destination, content, _credentialsHelper.GetCredentials());
            var body = await response.Content.ReadAsStringAsync();
            // Any HTTP status, including errors, is returned with its code. Only exceptions become
            // NoAnswer.
            return new PackageStatusPostResult((int)response.StatusCode, StatusResponse.Parse(body));
        }
        catch (Exception e)
        {
            _logger.LogWarning("PostPackageStatus: no answer from the platform ({Message})", e.Message);
            return PackageStatusPostResult.NoAnswer;
        }
    }

    /// <summary>
    /// Posts the local package catalogue to the portal and returns its answer per package.
    /// Returns null on any error.
    /// </summary>
    public async Task<PackageSyncResponse?> PostPackagesToPortal(List<PackageDetailsData> packages)
    {
        try
        {
            if (!CheckCredentialsIfExist("PostPackageToPortal")) return null;
            await _settingsRepository.GetSettings();

            var destination = ApiBaseUrl + "/package-database";

            return await _httpClientService.PostTAsync<PackageSyncResponse>(
                destination, packages, _credentialsHelper.GetCredentials());
        }
        catch (Exception e)
        {
            _logger.LogError("PostPackagesToPortal Failed : " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Checks that credentials exist before an API call is made.
    /// </summary>
    private bool CheckCredentialsIfExist(string apiName)
    {
        try
        {
            // The credentials are read again at each call, so a change takes effect on the next
            // request.
            if (_credentialsHelper.GetCredentials() is null)
            {
                _logger.LogDebug("The API call {ApiName} has no credentials and is not made", apiName);
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            // A failure while reading credentials counts as having none, so the call is skipped.
            _logger.LogError("CheckCredentialsIfExist Error - " + e.Message);
            return false;
        }
    }
}
