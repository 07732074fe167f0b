// Stands in for the portal API (the licence server and the data exchange of the Guardian server's
// scheduled tasks), which can't be had. Serves HTTP on 127.0.0.1 (a free port unless one is given)
// under ApiPath (the server's ApiBasePath setting; its ApiBaseUrl setting is Url), plus the
// awareness API under /api/awareness/v1:
//   GET  /authenticate   always 401: the stand-in grants no licence.
//   POST /logs, /clientinfo, /logcollector, /settings   uploads in parts (form fields file,
//        totalParts, partId, sha256, filename, and timeStamp/hostname when given); an upload is
//        stored once all its parts are in and their text matches its SHA-256.
//   GET  /settings   the settings changes it was given, stamped with its time, with whether it
//        holds policy XML and news newer than it has served.
//   GET  /licenses   the licences it was given, base64 with their SHA-256.
//   GET  /news?newsfilterdate=   the news it was given dated after the filter.
//   GET  /eset-xml/{host}, /device-control-xml/{host}   the policy it was given for the host, once.
//   GET  /api/awareness/v1/results   the awareness results it was given.
//   GET  /utm/dashboard   the firewall dashboard it was given, else 404.
//   GET  /reports/{kind}   the PDF report of that kind it was given (security, risk-assessment), else 404.
//   GET  /acknowledgements?since=&cursor=   the acknowledgements it was given created at or after
//        since, oldest first, in pages of AcknowledgementPageSize; cursor is where a page starts,
//        and each page but the last names the next one's.
// Every other route wants a basic-auth login (any: it holds no accounts), as the portal does.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Guardian.Core.Models.Acknowledgements;
using Guardian.Core.Models.Awareness;
using Guardian.Core.Models.License;
using Guardian.Core.Models.NewsItem;
using Guardian.Core.Models.Settings;
using Guardian.Core.Models.Utm;

namespace Guardian.Servers.Stubs;

public sealed class PortalStandIn : IDisposable
{
    public const string AwarenessPath = "/api/awareness/v1";
    public const int AcknowledgementPageSize = 2;

    /// <summary>One upload the portal took whole.</summary>
    public sealed record Upload(string FileName, string? Hostname, string? TimeStamp, string Text);

    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, List<Upload>> _received = new();
    private readonly Dictionary<string, SortedDictionary<int, string>> _parts = new();
    private readonly List<NewsItem> _news = new();
    private readonly Dictionary<string, LicenseUpdate.LicenseFile> _licences = new();
    private readonly Dictionary<string, string> _policies = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<AwarenessInputData> _awareness = new();
    private readonly List<AcknowledgementItem> _acknowledgements = new();
    private readonly Dictionary<string, byte[]> _reports = new();
    private Utm.UtmDashboard? _utmDashboard;
    private DateTime _newsServedUpTo = DateTime.MinValue;

    public PortalStandIn(string apiPath = "/endpoint/v4ng", int port = 0)
    {
        Port = port == 0 ? FreePort() : port;
        ApiPath = apiPath;
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>A 127.0.0.1 port no one listens on now.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public int Port { get; }
    public string ApiPath { get; }
    public string Url => $"http://127.0.0.1:{Port}";

    /// <summary>The settings changes given to the portal for the server.</summary>
    public SettingsPortalResponse? Settings { get; set; }

    public int LoginsRefused { get; private set; }

    /// <summary>Raised with the route (such as /logs) for each upload taken whole.</summary>
    public event Action<string, Upload>? Uploaded;

    public void GiveNews(NewsItem item)
    {
        lock (_lock) _news.Add(item);
    }

    /// <summary>A licence of <paramref name="product"/> (ees, ess or eea).</summary>
    public void GiveLicense(string product, string licenseId, string expiration, byte[] content)
    {
        lock (_lock)
            _licences[product + "_license"] = new LicenseUpdate.LicenseFile
            {
                eset_license_id = licenseId, eset_expiration_date = expiration,
                base64_data = Convert.ToBase64String(content), sha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
            };
    }

    /// <summary>A policy for <paramref name="host"/> under <paramref name="route"/> (eset-xml or device-control-xml).</summary>
    public void GivePolicy(string route, string host, string xml)
    {
        lock (_lock) _policies[$"/{route}/{host}"] = xml;
    }

    public void GiveAwareness(AwarenessInputData result)
    {
        lock (_lock) _awareness.Add(result);
    }

    public void GiveAcknowledgement(AcknowledgementItem acknowledgement)
    {
        lock (_lock) _acknowledgements.Add(acknowledgement);
    }

    public void GiveUtmDashboard(Utm.UtmDashboard dashboard)
    {
        lock (_lock) _utmDashboard = dashboard;
    }

    /// <summary>A PDF report of <paramref name="kind"/> (security or risk-assessment).</summary>
    public void GiveReport(string kind, byte[] pdf)
    {
        lock (_lock) _reports["/reports/" + kind] = pdf;
    }

    /// <summary>The uploads taken whole on <paramref name="route"/> (such as /logs).</summary>
    public List<Upload> Received(string route)
    {
        lock (_lock) return _received.TryGetValue(route, out var list) ? [.. list] : [];
    }

    public void Dispose() => _listener.Close();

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
        HttpListenerRequest request = context.Request;
        string path = Uri.UnescapeDataString(request.Url!.AbsolutePath);
        string route = path.StartsWith(ApiPath + "/") ? path[ApiPath.Length..] : path;
        if (route == "/authenticate")
        {
            lock (_lock) LoginsRefused++;
            context.Response.StatusCode = 401;
            return;
        }
        if (request.Headers["Authorization"]?.StartsWith("Basic ") != true)
        {
            context.Response.StatusCode = 401;
            return;
        }

        if (request.HttpMethod == "POST" && route is "/logs" or "/clientinfo" or "/logcollector" or "/settings")
        {
            string body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            context.Response.StatusCode = TakePart(route, Form(body, request.ContentType ?? ""));
            return;
        }
        if (request.HttpMethod != "GET")
        {
            context.Response.StatusCode = 404;
            return;
        }

        object? answer;
        lock (_lock)
        {
            answer = route switch
            {
                "/settings" => SettingsAnswer(),
                "/licenses" => _licences.Count == 0 ? null : new LicenseUpdate
                {
                    server_time = DateTime.UtcNow.ToString("o"),
                    ees_license = _licences.GetValueOrDefault("ees_license"),
                    ess_license = _licences.GetValueOrDefault("ess_license"),
                    eea_license = _licences.GetValueOrDefault("eea_license"),
                },
                "/news" => NewsAnswer(request.QueryString["newsfilterdate"]),
                AwarenessPath + "/results" => new AwarenessInput { Result = true, Data = [.. _awareness] },
                "/utm/dashboard" => _utmDashboard,
                "/acknowledgements" => AcknowledgementsAnswer(request.QueryString["since"], request.QueryString["cursor"]),
                _ when _reports.TryGetValue(route, out byte[]? pdf) => pdf,
                _ when _policies.Remove(route, out string? xml) => Encoding.UTF8.GetBytes(xml),
                _ => null,
            };
        }

        if (answer is null)
        {
            context.Response.StatusCode = route is "/settings" or "/licenses" ? 204 : 404;
            return;
        }
        byte[] bytes = answer as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(answer);
        context.Response.ContentType = answer is not byte[] ? "application/json" : route.StartsWith("/reports/") ? "application/pdf" : "application/xml";
        await context.Response.OutputStream.WriteAsync(bytes);
    }

    private SettingsPortalResponse? SettingsAnswer()
    {
        if (Settings is null) return null;
        var answer = JsonSerializer.Deserialize<SettingsPortalResponse>(JsonSerializer.Serialize(Settings))!;
        answer.Server_time = DateTime.UtcNow.ToString("o");
        answer.Xml_downloads_available = _policies.Count > 0;
        answer.has_news_messages = _news.Any(n => n.date > _newsServedUpTo);
        return answer;
    }

    private AcknowledgementsPage AcknowledgementsAnswer(string? since, string? cursor)
    {
        DateTime from = DateTime.TryParse(since, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : DateTime.MinValue;
        int start = int.TryParse(cursor, out int at) ? at : 0;
        List<AcknowledgementItem> matching = _acknowledgements.Where(a => a.CreatedAtUtc >= from).OrderBy(a => a.CreatedAtUtc).ToList();
        int next = start + AcknowledgementPageSize;
        return new AcknowledgementsPage
        {
            Acks = matching.Skip(start).Take(AcknowledgementPageSize).ToList(),
            NextCursor = next < matching.Count ? next.ToString() : null,
            ServerTime = DateTime.UtcNow,
        };
    }

    private List<NewsItem> NewsAnswer(string? filter)
    {
        DateTime after = DateTime.TryParse(filter, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed) ? parsed : DateTime.MinValue;
        List<NewsItem> news = _news.Where(n => n.date.ToUniversalTime() > after).OrderBy(n => n.date).ToList();
        for (int i = 0; i < news.Count; i++) news[i].id = _news.IndexOf(news[i]) + 1;
        if (news.Count > 0 && news[^1].date > _newsServedUpTo) _newsServedUpTo = news[^1].date;
        return news;
    }

    /// <summary>Keeps one part; 200 while parts are missing or when the whole text matches its SHA-256, else 400.</summary>
    private int TakePart(string route, Dictionary<string, string> form)
    {
        if (!form.TryGetValue("file", out string? text) || !int.TryParse(form.GetValueOrDefault("totalParts"), out int total)
            || !int.TryParse(form.GetValueOrDefault("partId"), out int part) || !form.TryGetValue("sha256", out string? sha256))
            return 400;

        lock (_lock)
        {
            string key = route + "|" + sha256;
            if (!_parts.TryGetValue(key, out var parts)) _parts[key] = parts = new SortedDictionary<int, string>();
            parts[part] = text;
            if (parts.Count < total) return 200;

            _parts.Remove(key);
            string whole = string.Concat(parts.Values);
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(whole))), sha256, StringComparison.OrdinalIgnoreCase))
                return 400;
            if (!_received.TryGetValue(route, out var list)) _received[route] = list = new List<Upload>();
            list.Add(new Upload(form.GetValueOrDefault("filename") ?? "", form.GetValueOrDefault("hostname"), form.GetValueOrDefault("timeStamp"), whole));
            Uploaded?.Invoke(route, list[^1]);
            return 200;
        }
    }

    /// <summary>The text fields of a multipart/form-data body, by name.</summary>
    private static Dictionary<string, string> Form(string body, string contentType)
    {
        var fields = new Dictionary<string, string>();
        Match boundary = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?");
        if (!boundary.Success) return fields;
        foreach (string section in body.Split("--" + boundary.Groups[1].Value))
        {
            int split = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) continue;
            Match name = Regex.Match(section[..split], "(?:^|;)\\s*name=\"?([^\";\\r\\n]+)\"?", RegexOptions.Multiline);
            if (!name.Success) continue;
            string value = section[(split + 4)..];
            fields[name.Groups[1].Value] = value.EndsWith("\r\n") ? value[..^2] : value;
        }
        return fields;
    }
}
