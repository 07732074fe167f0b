using System.Reflection;
using System.Net;
using Guardian.Core;
using Guardian.Core.Clients.GaldaTroApiClient.Interfaces;
using Guardian.Core.Helpers;
using Guardian.Core.Helpers.Path;
using Guardian.Core.Options;
using Guardian.Core.Options.Writable.Interfaces;
using Guardian.Core.Resources;
using Guardian.Core.Secrets;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Processors.Interfaces;

namespace Guardian.Server.Service.Processors;

public class EsetProtectProcessor : IEsetProtectProcessor
{
    // How long a cached install_config.ini may be reused before we re-request it
    // from the portal. The config is per-client / per-license bootstrapping, so it
    // rarely changes - caching kills the per-install round trip to the cloud portal.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(24);

    private readonly Serilog.ILogger _logger;
    private readonly IWritableOptions<CredentialOptions> _credentialOptions;
    private readonly IGaldaTroApiClient _galdaTroApiClient;
    private readonly IConfigStore _configStore;
    private readonly string _esetProtectPath;

    public EsetProtectProcessor(IWritableOptions<CredentialOptions> credentialOptions, IGaldaTroApiClient galdaTroApiClient, IPathHelper pathHelper, IConfigStore configStore)
    {
        _logger = Serilog.Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType);
        _credentialOptions = credentialOptions;
        _galdaTroApiClient = galdaTroApiClient;
        _configStore = configStore;
        _esetProtectPath = pathHelper.GetResourcePath(FolderStructure.EsetProtectFolder);
    }

    // The requesting PC identifies itself by the hostName it sends the server, since the
    // client never fills its own install_config.ini. The comm PC (the one this server runs
    // on) gets a direct Technical Service connection (no proxy, isCommPC=true) so the
    // update server is never behind its own proxy; every other PC keeps the proxy.
    private static bool IsCommPc(string hostName) => NetworkHelper.IsThisComputer(hostName);

    // Reuses a copy of the protect install_config.ini cached per update-server IP so repeat
    // client installs don't re-request it from the portal. Returns the ini file content.
    public async Task<HttpResponseMessage> GetConfigFile(string serverIp, string hostName)
    {
        _logger.Information("Check if the client has the correct license");
        // Only an EsetProtect licence may receive the file; missing options also fall through to
        // 401.
        if (_credentialOptions?.Value?.LicenseType is not LicenseTypeEnum.EsetProtect)
        {
            return new HttpResponseMessage(HttpStatusCode.Unauthorized);
        }

        _logger.Information("Request the config file from the portal api");
        // The IP becomes both a folder name under the cache root and a URL path segment, so
        // anything that does not parse as an address is refused before it can shape either.
        if (!IPAddress.TryParse(serverIp, out _))
        {
            _logger.Warning($"GetConfigFile called with an invalid serverIp ('{serverIp}')");
            return new HttpResponseMessage(HttpStatusCode.BadRequest);
        }

        var commPc = IsCommPc(hostName);
        // Separate file names keep the proxy-less comm PC variant and the proxied client variant
        // side by side in the same server folder, so one never overwrites the other's cache.
        var filename = commPc ? "install_config_commpc.ini" : "install_config.ini";
        var folderPath = Path.Combine(_esetProtectPath, serverIp);
        Directory.CreateDirectory(folderPath);
        _logger.Information($"Config request from '{hostName}' resolved as {(commPc ? "comm PC (no proxy)" : "client endpoint (via proxy)")}");

        var completeFilePath = Path.Combine(folderPath, filename);
        var cachedAt = File.Exists(completeFilePath) ? (DateTime?)File.GetLastWriteTimeUtc(completeFilePath) : null;
        // Age is measured from the file's last write in UTC; with a 24h TTL a file written 25
        // hours ago is stale, one written 23 hours ago is reused.
        var stale = cachedAt.HasValue && DateTime.UtcNow - cachedAt.Value > CacheTtl;

        if (cachedAt is null || stale)
        {
            if (stale)
            {
                _logger.Information($"Cached config for {serverIp} is older than {CacheTtl.TotalHours:0}h, refreshing from the portal");
            }

            var baseUrl = $"{GuardianEndpoints.ApiHost(_configStore)}{GuardianEndpoints.ApiPath(_configStore)}/protect-ini/{serverIp}";
            // The portal is told to build the variant without a proxy only for the comm PC.
            if (commPc) baseUrl += "?isCommPC=true";
            await _galdaTroApiClient.GetFileAsync(baseUrl, filename, folderPath);

            // Only reached with no usable cache, or after a refresh attempt; a missing file here
            // means neither the portal nor an earlier copy supplied one, so the client gets 204
            // instead of an empty 200.
            if (!File.Exists(completeFilePath))
            {
                _logger.Information("There is no new config file downloaded");
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }

            // A refresh that keeps the old file leaves its write time unchanged, so equal
            // timestamps mean the portal gave nothing new and the stale copy is served anyway
            // rather than failing the install.
            if (stale && File.GetLastWriteTimeUtc(completeFilePath) == cachedAt!.Value)
            {
                _logger.Warning($"Refresh failed for {serverIp}; serving the cached config file");
            }
            else
            {
                _logger.Information("Config file successfully retrieved and cached.");
            }
        }
        else
        {
            _logger.Information($"Using cached config file for {serverIp}");
        }

        // Drop cache folders left over from a previously selected server so the cache
        // stays bounded to the current update-server IP instead of accumulating one
        // stale folder per IP ever used.
        foreach (var dir in Directory.GetDirectories(_esetProtectPath))
        {
            // The folder of the current server is kept; the comparison ignores case so a
            // differently cased name is not deleted as a leftover.
            if (string.Equals(Path.GetFileName(dir), serverIp, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A folder that cannot be deleted is only logged, so cleanup never stops the config
            // from being served.
            try
            {
                Directory.Delete(dir, true);
                _logger.Information($"Cache folder '{dir}' deleted (serverIp changed)");
            }
            catch (Exception ex)
            {
                _logger.Warning($"Could not delete stale cache folder '{dir}': {ex.Message}");
            }
        }

        var response = new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(File.ReadAllBytes(completeFilePath))
        };
        response.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(MimeHelper.GetMimeMapping(filename));
        return response;
    }
}
