/*
 * Builds every client-to-server HTTP request at plain http on port DefaultPort, with the target
 * path chosen per endpoint and the machine's hostname sent in the X-Hostname header. GetJsonAsync
 * and PostJsonAsync carry most endpoints; the manifest, acknowledge and log collector calls build
 * their own requests the same way. Every request goes through one static HttpClient. A non-2xx
 * answer ends in EnsureSuccessStatusCode throwing an HttpRequestException that carries the status
 * code, which ServerWireProcessor.ShouldForgetServer reads to drop the stored address on a 4xx.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Reflection;
using Serilog;
using Serilog.Events;

namespace Guardian.Client.Service.Processors.Services;

/// <summary>
/// HTTP/JSON client for the Guardian server's controllers. Every endpoint
/// lives on port 8016. Requests carry the hostname as an HTTP header so the
/// body stays pure JSON.
/// </summary>
public sealed class HttpServerApiClient : IServerApiClient
{
    private readonly ILogger _logger = Log.ForContext(MethodBase.GetCurrentMethod()?.DeclaringType);
    /// <summary>
    /// The port is fixed and appended to whatever serverIp holds, so serverIp must be a bare
    /// address or hostname with no port of its own.
    /// </summary>
    public const int DefaultPort = 8016;
    /// <summary>
    /// A single client is shared by all instances and concurrent calls, so it is built once in the
    /// static constructor and never disposed.
    /// </summary>
    private static readonly HttpClient _http;

    static HttpServerApiClient()
    {
        var handler = new HttpClientHandler
        {
            // Talk to the server directly, never through a proxy.
            UseProxy = false,
        };
        // The five-minute limit covers the whole exchange, response body included, because
        // SendAsync buffers the content by default before returning.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5) };
    }

    // ── ESET event log push ─────────────────────────────────────────────────
    public Task UploadEsetLogsAsync(string serverIp, string hostname, string json, CancellationToken ct = default)
        => PostJsonAsync(serverIp, "/ServerLog/Ingest", hostname, json, ct);

    // ── Client info push (USB, system info) ─────────────────────────────────
    public Task UploadClientInfoAsync(string serverIp, string hostname, string json, CancellationToken ct = default)
        => PostJsonAsync(serverIp, "/ClientInfoServer/Sync", hostname, json, ct);

    /// <summary>
    /// ServerWireProcessor treats a failure of this call during system shutdown, or an unreachable
    /// server, as an informational miss rather than an error.
    /// </summary>
    public Task UploadShutdownAsync(string serverIp, string hostname, string json, CancellationToken ct = default)
        => PostJsonAsync(serverIp, "/ClientInfoServer/Shutdown", hostname, json, ct);

    public Task UploadResearchAsync(string serverIp, string hostname, string json, CancellationToken ct = default)
        => PostJsonAsync(serverIp, "/Research/Upload", hostname, json, ct);

    // ── Server application log ──────────────────────────────────────────────
    public Task UploadApplicationLogAsync(string serverIp, string hostname, string fileName, string content, CancellationToken ct = default)
        => PostJsonAsync(serverIp, "/ApplicationLog/Upload", hostname, content, ct, fileName);

    public Task<string> GetEsetProtectConfigAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/EsetProtect/ConfigFile", hostname, ct);

    public Task<string> GetApplicationLogsListAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/ApplicationLog/ListServerLogs", hostname, ct);

    // ── Settings + injectables ──────────────────────────────────────────────
    public Task<string> GetSettingsForClientAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/Settings/ForClient", hostname, ct);

    /// <summary>
    /// A null manifest is sent as "[]", so the server always receives a JSON array; a 204 passes
    /// EnsureSuccessStatusCode and simply yields an empty string.
    /// </summary>
    public async Task<string> PostEsetUpdateManifestAsync(string serverIp, string hostname, string clientManifestJson, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(serverIp))
            throw new InvalidOperationException("Server IP is unknown; cannot POST.");
        var url = $"http://{serverIp}:{DefaultPort}/EsetUpdate/Manifest";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(clientManifestJson ?? "[]", Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Hostname", hostname ?? "");
        using var resp = await _http.SendAsync(req, ct);
        // Any non-2xx status throws here, before the body is read, so the caller never gets an
        // error page as a manifest.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public Task<string> GetLicenseFilesAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/License/Files", hostname, ct);

    public Task<string> GetPendingEsetXmlAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/EsetXml/Pending", hostname, ct);

    /// <summary>
    /// Posts with no body; ServerWireProcessor calls it only after a non-empty XML was applied, so
    /// the server is told to stop offering it.
    /// </summary>
    public async Task AcknowledgeEsetXmlAsync(string serverIp, string hostname, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(serverIp))
            throw new InvalidOperationException("Server IP is unknown; cannot POST.");
        var url = $"http://{serverIp}:{DefaultPort}/EsetXml/Acknowledge";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Hostname", hostname ?? "");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public Task<string> GetPendingDeviceControlXmlAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/DeviceControlXml/Pending", hostname, ct);

    public async Task AcknowledgeDeviceControlXmlAsync(string serverIp, string hostname, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(serverIp))
            throw new InvalidOperationException("Server IP is unknown; cannot POST.");
        var url = $"http://{serverIp}:{DefaultPort}/DeviceControlXml/Acknowledge";
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("X-Hostname", hostname ?? "");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    // ── Log collector ───────────────────────────────────────────────────────
    public Task<string> GetLogcollectorTriggerAsync(string serverIp, string hostname, CancellationToken ct = default)
        => GetJsonAsync(serverIp, "/Logcollector/Trigger", hostname, ct);

    /// <summary>
    /// Unlike PostJsonAsync, this always sends X-FileName, empty when fileName is null, and does
    /// not log a refusal before throwing.
    /// </summary>
    public async Task UploadLogcollectorAsync(string serverIp, string hostname, string fileName, string json, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(serverIp))
            throw new InvalidOperationException("Server IP is unknown; cannot POST.");
        var url = $"http://{serverIp}:{DefaultPort}/Logcollector/Upload";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json ?? "", Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Hostname", hostname ?? "");
        req.Headers.TryAddWithoutValidation("X-FileName", fileName ?? "");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    // ────────── plumbing ──────────
    private async Task<string> GetJsonAsync(string serverIp, string path, string hostname, CancellationToken ct)
    {
        // This throws InvalidOperationException, not HttpRequestException, so ShouldForgetServer
        // returns false for it and the stored address is kept.
        if (string.IsNullOrWhiteSpace(serverIp))
            throw new InvalidOperationException("Server IP is unknown; cannot GET.");
        var url = $"http://{serverIp}:{DefaultPort}{path}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.TryAddWithoutValidation("X-Hostname", hostname ?? "");
        using var resp = await _http.SendAsync(req, ct);
        // A 204 means nothing is pending and becomes "". For example, an empty answer from
        // /EsetXml/Pending makes ServerWireProcessor skip both applying the XML and acknowledging
        // it.
        if (resp.StatusCode == HttpStatusCode.NoContent) return "";
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync(ct);
    }

    /// <summary>
    /// fileName is optional; the X-FileName header is added only when it is non-null, as
    /// UploadApplicationLogAsync passes it.
    /// </summary>
    private async Task PostJsonAsync(string serverIp, string path, string hostname, string json, CancellationToken ct, string? fileName = null)
    {
        if (string.IsNullOrWhiteSpace(serverIp))
            throw new InvalidOperationException("Server IP is unknown; cannot POST.");
        var url = $"http://{serverIp}:{DefaultPort}{path}";
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json ?? "", Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Hostname", hostname ?? "");
        if (fileName != null) req.Headers.TryAddWithoutValidation("X-FileName", fileName);
        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The body is read only on failure, for the log line.
            var body = await resp.Content.ReadAsStringAsync(ct);
            // For example, a 404 is logged as a Warning because the server refused the report,
            // while a 503 goes to Debug because it only means the server is away.
            var level = (int)resp.StatusCode is >= 400 and < 500
                ? LogEventLevel.Warning   // the server refused this report
                : LogEventLevel.Debug;    // the server is away
            _logger.Write(level, "POST {Path} → {Status}: {Body}", path, (int)resp.StatusCode, body);
            // Rethrows the failure as an HttpRequestException after logging, so the caller still
            // sees the status code.
            resp.EnsureSuccessStatusCode();
        }
    }
}
