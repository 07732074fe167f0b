// Stands in for the antivirus update mirror (005 GuardianEndpoints.MirrorHost; the config store's
// EsetUpdatesBaseUrl points the server at it). It serves the files of one folder over HTTP on
// 127.0.0.1 (a free port unless one is given) and lists them with their real sizes and hashes:
//   GET /{mirrorVersion}/index.json        the daily mirror: every file under {folder}/{mirrorVersion}
//                                          (filename relative to it, filesize, filedate, filecrc32)
//   GET /weekly/manifest.json[?version=N]  the weekly chain: each {folder}/weekly/{signature_date}
//                                          holding version.txt and x64/, x86/ is one update; with N,
//                                          the updates from version N on
//   GET /{path}                            the file {folder}/{path}; 404 when there is none
// Every route wants a basic-auth login (any: it holds no accounts), as the mirror wants the update
// credentials; without one it answers 401.
using System.IO.Hashing;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Guardian.Core.Helpers;
using Guardian.Core.Models;
using Guardian.EfCore.Models.Eset;

namespace Guardian.Servers.Stubs;

public sealed class UpdateMirrorStandIn : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public string Url { get; }
    public string Folder => _folder;

    public UpdateMirrorStandIn(string folder, int port = 0)
    {
        _folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(_folder);
        Url = $"http://127.0.0.1:{(port == 0 ? PortalStandIn.FreePort() : port)}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception) { context.Response.StatusCode = 500; }
            finally { context.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext context)
    {
        if (context.Request.Headers["Authorization"]?.StartsWith("Basic ") != true)
        {
            context.Response.StatusCode = 401;
            return;
        }
        string path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).Trim('/');
        object? listing = path switch
        {
            "weekly/manifest.json" => Manifest(long.TryParse(context.Request.QueryString["version"], out long from) ? from : null),
            _ when path.EndsWith("/index.json") && path.Count(c => c == '/') == 1 => Index(path[..path.IndexOf('/')]),
            _ => null,
        };
        if (listing != null)
        {
            Write(context, JsonSerializer.SerializeToUtf8Bytes(listing, listing.GetType()));
            return;
        }
        if (!ContainedPath.TryResolve(_folder, path, out string file) || !File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        Write(context, File.ReadAllBytes(file));
    }

    private static void Write(HttpListenerContext context, byte[] body)
    {
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }

    private List<DailyManifest>? Index(string mirrorVersion)
    {
        string root = Path.Combine(_folder, mirrorVersion);
        if (!Directory.Exists(root)) return null;
        return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(file => new DailyManifest
            {
                Filename = Path.GetRelativePath(root, file).Replace('\\', '/'),
                Filesize = new FileInfo(file).Length,
                Filedate = File.GetLastWriteTimeUtc(file).ToString("yyyy-MM-dd HH:mm:ss"),
                Filecrc32 = Crc(file),
            }).ToList();
    }

    private EsetUpdateManifest Manifest(long? fromVersion)
    {
        string weekly = Path.Combine(_folder, "weekly");
        List<EsetUpdateManifest.EsetUpdate> updates = [];
        foreach (string set in Directory.Exists(weekly) ? Directory.GetDirectories(weekly) : [])
        {
            string versionFile = Path.Combine(set, "version.txt");
            if (!File.Exists(versionFile) || !int.TryParse(File.ReadAllText(versionFile).Trim(), out int version)) continue;
            if (version < fromVersion) continue;
            updates.Add(new EsetUpdateManifest.EsetUpdate
            {
                version = version,
                signature_date = Path.GetFileName(set),
                files = new EsetUpdateManifest.Files { x64 = Files(set, "x64"), x86 = Files(set, "x86") },
            });
        }
        return new EsetUpdateManifest
        {
            server_time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            server_url = Url,
            updates = updates.OrderBy(update => update.version).ToList(),
        };
    }

    private List<EsetUpdateManifest.UpdateFile> Files(string set, string architecture)
    {
        string folder = Path.Combine(set, architecture);
        return (Directory.Exists(folder) ? Directory.GetFiles(folder) : []).Order(StringComparer.Ordinal)
            .Select(file => new EsetUpdateManifest.UpdateFile
            {
                filename = Path.GetRelativePath(_folder, file).Replace('\\', '/'),
                size = (int)new FileInfo(file).Length,
                crc32 = Crc(file),
                sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))),
            }).ToList();
    }

    private static long Crc(string file) => Crc32.HashToUInt32(File.ReadAllBytes(file));

    public void Dispose() => _listener.Close();
}
