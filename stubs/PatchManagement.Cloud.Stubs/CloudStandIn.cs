// Stands in for the Patch Management cloud API, which can't be had. Serves HTTP on 127.0.0.1 (a free
// port unless one is given) with the routes the PM server's jobs call:
//   GET  /authorize   the version of the LAN keys and the etag of the policy placed in it.
//   GET  /package     the packages placed in it, in short (id, name, version, time_stamp, active), with
//        an ETag; 304 when If-None-Match names the current one.  GET /package/{id}   one package whole.
//   POST /package/{id}/status, /package-database, /client-data   stored.
//   GET  /device/lan   the LAN keys placed in it (404 without).
//   POST /reboot-requests/states   stored; each report's request is answered as accepted.
//   GET  /wu/policy[?since_version=]   the policy placed in it (404 without; 304 when its etag is named).
//   POST /wu/inventory, /wu/content-state, /wu/events, /wu/contents/{id}/signature-result   stored and
//        acknowledged (the content-state report uids and event uids they carry).
//   GET  /files/{name}   the package files placed in it, without a credential (the packages' download addresses).
// Every other route wants a bearer secret it was given (Authorize); without one it answers 401. It
// grants no licence: it takes no policy that carries an entitlement, and adds none to any answer.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Json;
using Patch.Management.Core.Licensing;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace PatchManagement.Cloud.Stubs;

public sealed class CloudStandIn : IDisposable
{
    /// <summary>One request the stand-in took: its method, path, bearer secret and body (gzip undone).</summary>
    public sealed record Request(string Method, string Path, string? Secret, string Body);

    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly HashSet<string> _secrets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PackageDetailsData> _packages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.Ordinal);
    private readonly List<Request> _received = new();
    private LanWire? _lanKeys;
    private string? _policy;

    public CloudStandIn(int port = 0)
    {
        Port = port == 0 ? FreePort() : port;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public int Port { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>Raised for each request it answers, with the status it answered.</summary>
    public event Action<Request, int>? Answered;

    /// <summary>Takes requests that carry <paramref name="secret"/> as their bearer token.</summary>
    public void Authorize(string secret)
    {
        lock (_lock) _secrets.Add(secret);
    }

    public void Revoke(string secret)
    {
        lock (_lock) _secrets.Remove(secret);
    }

    public void AddPackage(PackageDetailsData package)
    {
        lock (_lock) _packages[package.id!] = package;
    }

    /// <summary>A package file, served at <c>/files/{name}</c>; the answer is its address.</summary>
    public string AddFile(string name, byte[] content)
    {
        lock (_lock) _files[name] = content;
        return $"{Url}/files/{Uri.EscapeDataString(name)}";
    }

    public void SetLanKeys(LanWire keys)
    {
        lock (_lock) _lanKeys = keys;
    }

    /// <summary>The WU policy body it serves; one that carries an entitlement is refused.</summary>
    public void SetPolicy(string body)
    {
        if (JsonNode.Parse(body) is not JsonObject policy || policy.ContainsKey("entitlement"))
            throw new ArgumentException("the stand-in serves no policy that carries an entitlement", nameof(body));
        lock (_lock) _policy = body;
    }

    /// <summary>The requests taken on <paramref name="path"/> (such as /client-data), oldest first.</summary>
    public List<Request> Received(string path)
    {
        lock (_lock) return _received.Where(r => r.Path == path).ToList();
    }

    /// <summary>Every request taken, oldest first.</summary>
    public List<Request> All()
    {
        lock (_lock) return [.. _received];
    }

    public void Dispose() => _listener.Close();

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(async () =>
            {
                try
                {
                    await Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            });
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath;
        var auth = request.Headers["Authorization"];
        var secret = auth?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? auth[7..] : null;
        Stream input = request.InputStream;
        if (request.Headers["Content-Encoding"] == "gzip")
            input = new GZipStream(input, CompressionMode.Decompress);
        var taken = new Request(request.HttpMethod, path, secret, await new StreamReader(input, Encoding.UTF8).ReadToEndAsync());
        var (status, answer) = Route(taken, request.Headers["If-None-Match"], request.QueryString["since_version"]);
        context.Response.StatusCode = status;
        if (answer is byte[] bytes)
            await context.Response.OutputStream.WriteAsync(bytes);
        else if (answer is not null)
        {
            if (answer is Etagged e)
            {
                context.Response.Headers["ETag"] = e.Etag;
                answer = e.Body;
            }
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer, JsonOptions.Default));
        }
        Answered?.Invoke(taken, status);
    }

    private sealed record Etagged(string Etag, object Body);

    private (int Status, object? Answer) Route(Request r, string? ifNoneMatch, string? sinceVersion)
    {
        lock (_lock)
        {
            if (r.Method == "GET" && r.Path.StartsWith("/files/", StringComparison.Ordinal))
                return _files.TryGetValue(Uri.UnescapeDataString(r.Path[7..]), out var file) ? (200, file) : (404, null);
            if (r.Secret is null || !_secrets.Contains(r.Secret))
                return (401, null);
            _received.Add(r);
            var segments = r.Path.Trim('/').Split('/');
            switch (r.Method, r.Path)
            {
                case ("GET", "/authorize"):
                    return (200, new { lan_version = _lanKeys?.Version, wu_policy_etag = PolicyEtag(), wu_stream_off = false });
                case ("GET", "/package"):
                    var list = new
                    {
                        data = _packages.Values.OrderBy(p => p.id, StringComparer.Ordinal)
                            .Select(p => new { p.id, p.name, p.version, p.time_stamp, p.active }).ToList(),
                    };
                    var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(list))) + "\"";
                    return ifNoneMatch == etag ? (304, null) : (200, new Etagged(etag, list));
                case ("GET", _) when segments is ["package", var id]:
                    return _packages.TryGetValue(Uri.UnescapeDataString(id), out var package) ? (200, new { data = package }) : (404, null);
                case ("POST", "/package-database"):
                    return (200, new { count = JsonNode.Parse(r.Body)?.AsArray().Count ?? 0 });
                case ("POST", "/client-data"):
                case ("POST", _) when segments is ["package", _, "status"]:
                case ("POST", "/wu/inventory"):
                case ("POST", _) when segments is ["wu", "contents", _, "signature-result"]:
                    return (200, new { });
                case ("GET", "/device/lan"):
                    return _lanKeys is null ? (404, null) : (200, _lanKeys);
                case ("POST", "/reboot-requests/states"):
                    return (200, new { accepted = Uids(r.Body, "states", "action_uid"), rejected = Array.Empty<object>() });
                case ("GET", "/wu/policy"):
                    return _policy is null ? (404, null)
                        : sinceVersion is not null && sinceVersion == PolicyEtag() ? (304, null)
                        : (200, JsonNode.Parse(_policy));
                case ("POST", "/wu/content-state"):
                    return (200, new { acked_reports = Uids(r.Body, "transfers", "report_uid"), rejected = Array.Empty<object>() });
                case ("POST", "/wu/events"):
                    return (200, new { acked = Uids(r.Body, "events", "event_uid") });
                default:
                    return (404, null);
            }
        }
    }

    private string? PolicyEtag() => _policy is null ? null : JsonNode.Parse(_policy)?["policy_etag"]?.GetValue<string>();

    /// <summary>The <paramref name="member"/> of each item of the body's <paramref name="list"/>.</summary>
    private static List<string> Uids(string body, string list, string member) =>
        (JsonNode.Parse(body)?[list]?.AsArray() ?? []).Select(item => item?[member]?.GetValue<string>()).OfType<string>().ToList();
}
