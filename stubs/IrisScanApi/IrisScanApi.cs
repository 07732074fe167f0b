// Stands in for the remote IRIS scan API that 007_IRIS calls (the real service can't be had).
// Serves on 127.0.0.1 (a free port unless one is given) the two calls IRIS makes, each answering
// JSON {result, outcome}:
//   POST <endpoint>/check_hash {"hash": "<sha-256 hex>"}
//   POST <endpoint>/scan_file?filename=<name> with the file's bytes as the body.
// Verdicts come from what it was sent: hashes it was given as clean or dirty, and uploaded files,
// which are dirty when their bytes hold Signature. A fresh upload's scan stays pending for
// PendingAnswers answers (the upload's own FILE_SCAN_PENDING, then HASH_CHECK_PENDING to later
// checks and re-uploads of that hash) before its verdict is given. It counts the calls it answers
// and keeps the file names the uploads give.
namespace IRIS.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;

    public sealed class IrisScanApi : IDisposable
    {
        public static readonly byte[] Signature = Encoding.ASCII.GetBytes("IRIS-STUB-TEST-SIGNATURE");

        private sealed class Scan
        {
            public bool Dirty;
            public int PendingLeft;
        }

        private readonly Dictionary<string, Scan> _scans = new();
        private readonly HttpListener _listener = new();

        public IrisScanApi(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            _ = Task.Run(Serve);
        }

        public int Port { get; }

        /// <summary>Answers given for a fresh upload before its verdict.</summary>
        public int PendingAnswers { get; set; } = 1;

        /// <summary>The calls answered so far.</summary>
        public int Calls => _calls;

        /// <summary>The file names the uploads gave, in their order.</summary>
        public List<string> FileNames { get; } = new();

        private int _calls;

        /// <summary>Records a hash as already judged.</summary>
        public void Known(string hash, bool dirty)
        {
            lock (_scans)
                _scans[hash.ToLowerInvariant()] = new Scan { Dirty = dirty };
        }

        public void Dispose() => _listener.Close();

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            Interlocked.Increment(ref _calls);
            var path = context.Request.Url!.AbsolutePath;
            var (result, outcome) = context.Request.HttpMethod != "POST" ? (false, (string?)null)
                : path.EndsWith("/check_hash") ? CheckHash(context.Request.InputStream)
                : path.EndsWith("/scan_file") ? ScanFile(context.Request.InputStream, context.Request.QueryString["filename"])
                : (false, null);
            if (outcome is null)
                context.Response.StatusCode = 404;
            else
            {
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(new { result, outcome }));
            }
            context.Response.Close();
        }

        private (bool, string) CheckHash(Stream body)
        {
            string? hash = null;
            try { hash = JsonDocument.Parse(body).RootElement.GetProperty("hash").GetString(); }
            catch (Exception) { }
            if (hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
                return (false, "ERROR_HASH_INVALID");
            return Verdict(hash.ToLowerInvariant());
        }

        private (bool, string) ScanFile(Stream body, string? name)
        {
            lock (_scans)
                FileNames.Add(name ?? "");
            var content = new MemoryStream();
            body.CopyTo(content);
            if (content.Length == 0)
                return (false, "ERROR_FILE_UPLOAD");
            var bytes = content.ToArray();
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            lock (_scans)
            {
                if (!_scans.ContainsKey(hash))
                {
                    _scans[hash] = new Scan { Dirty = bytes.AsSpan().IndexOf(Signature) >= 0, PendingLeft = PendingAnswers - 1 };
                    if (PendingAnswers > 0)
                        return (true, "FILE_SCAN_PENDING");
                }
                return Verdict(hash);
            }
        }

        private (bool, string) Verdict(string hash)
        {
            lock (_scans)
            {
                if (!_scans.TryGetValue(hash, out var scan))
                    return (true, "HASH_CHECKED_UNKNOWN");
                if (scan.PendingLeft > 0)
                {
                    scan.PendingLeft--;
                    return (true, "HASH_CHECK_PENDING");
                }
                return (true, scan.Dirty ? "HASH_CHECKED_DIRTY" : "HASH_CHECKED_CLEAN");
            }
        }
    }
}
