using System.Net;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Server.Backup;
using PatchManagement.Tests.BackupServer;

namespace PatchManagement.Tests.BackupClient;

/// <summary>
/// The real PM client host (011 Program.BuildHost), its files in a folder of its own, pinned to the test
/// server, holding the site's LAN key; one person (uid 1001) whose home holds the known folders the
/// server's policy backs up.
/// </summary>
public sealed class BackupClientHost : IDisposable
{
    public const string Sid = "S-1-22-1-1001";

    public BackupClientHost(BackupServerHost server)
    {
        foreach (var known in new[] { "Documents", "Desktop", "Pictures" })
            Directory.CreateDirectory(Path.Combine(Folder, "home", known));
        var accounts = Path.Combine(Folder, "passwd");
        File.WriteAllText(accounts, $"mate:x:1001:1001::{Path.Combine(Folder, "home")}:/bin/sh\n");
        File.WriteAllText(Path.Combine(Folder, "registry.json"),
            $$$"""{"SOFTWARE\\Albetro\\PatchManagement\\Config": {"NetworkIp": "{{{server.Host.Address}}}"}}""");
        Host = Patch.Management.Client.Program.BuildHost(["--Client:InstallFolder=" + Folder, "--Backup:Accounts=" + accounts]);
        Get<ILanKeyStore>().Save(new LanKeySet(1, "enforce", "site-1", [server.Lan]));
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "pm-client-" + Guid.NewGuid().ToString("N")[..8]);
    public string Documents => Path.Combine(Folder, "home", "Documents");
    public IHost Host { get; }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>The device's id, as its store keeps it once it has enrolled.</summary>
    public Guid DeviceId
    {
        get
        {
            Get<BackupDeviceStore>().Load(out var identity);
            return Guid.Parse(identity!.DeviceId!);
        }
    }

    /// <summary>Enrolls with the server over the LAN, has the administrator approve it, and probes again: active and idle.</summary>
    public async Task EnrollAsync(BackupServerHost server)
    {
        var enrollment = Get<BackupEnrollment>();
        await enrollment.ProbeAsync(server.Host.Address, CancellationToken.None);
        Assert.Equal((BackupActivationState.Active, "pending"), (Get<BackupActivation>().State, enrollment.State));
        Assert.Equal(BackupAdminActions.Accepted, await server.Get<BackupAdminActions>().ApproveAsync(DeviceId, CancellationToken.None));
        await enrollment.ProbeAsync(server.Host.Address, CancellationToken.None);
    }

    /// <summary>One of the client's own classes, composed from its services, with <paramref name="given"/> in place of theirs.</summary>
    public T Create<T>(params object[] given) => ActivatorUtilities.CreateInstance<T>(Host.Services, given);

    public void Dispose()
    {
        Host.Dispose();
        // The scheduler's log provider is one per process; it must not stay on this host's disposed loggers.
        Quartz.Logging.LogContext.SetCurrentLogProvider(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>Apart from the other tests: the client's start sets the registry the kind of Windows is read from, one per process.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class BackupClientCollection
{
    public const string Name = "pm-backup-client";
}

/// <summary>
/// The server's device routes below their licence gate: what the device auth middleware and the store
/// controller do with a request (the LAN and device signatures checked, the body opened, the answer
/// sealed and signed), calling the real host's <see cref="BackupStoreService"/> without the gate.
/// </summary>
public sealed class StoreBelowTheGate(BackupServerHost server) : HttpMessageHandler, IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var target = request.RequestUri!.PathAndQuery;
        var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
        var hash = LanRequestSignature.BodyHash(body);
        Assert.True(LanRequestSignature.TryParse(request.Headers.GetValues(LanRequestSignature.RequestHeader).Single(), out var lan));
        Assert.True(LanRequestSignature.VerifyRequest(new LanKeySet(1, "enforce", "site-1", [server.Lan]), lan, request.Method.Method,
            target, hash, DateTimeOffset.UtcNow));
        Assert.True(BackupCrypto.TryParseAuthHeader(request.Headers.GetValues("X-PM-Backup-Auth").Single(), BackupCrypto.Scheme,
            out var deviceId, out var signature));
        var device = await server.Get<IBackupDeviceRepository>().FindAsync(Guid.Parse(deviceId), ct);
        Assert.True(server.Get<BackupServerIdentity>().Key!.TryDeriveLanKeys(device!.kx_pub, deviceId, out var keys));
        var codec = new BackupLanCodec(deviceId, keys!);
        Assert.True(codec.VerifyRequest(request.Method.Method, target, lan.Timestamp, lan.Nonce, hash, signature));
        var plain = body;
        Assert.True(body.Length == 0 || codec.TryOpenRequest(request.Method.Method, target, lan.Nonce, body, out plain));

        var result = await CallAsync(device.device_id, request.Method.Method, request.RequestUri.AbsolutePath["/Backup/v1/".Length..].Split('/'),
            System.Web.HttpUtility.ParseQueryString(request.RequestUri.Query), plain, ct);
        var answer = result.Raw ?? (result.Body is null ? [] : BackupJson.Serialize<object>(result.Body));
        var sealedAnswer = answer.Length == 0 ? answer : codec.SealResponse(result.Status, lan.Nonce, answer);
        var response = new HttpResponseMessage((HttpStatusCode)result.Status) { Content = new ByteArrayContent(sealedAnswer) };
        response.Headers.TryAddWithoutValidation("X-PM-Backup-Signature",
            codec.ResponseSignatureHeader(result.Status, lan.Nonce, lan.Timestamp, BackupCrypto.Sha256Hex(sealedAnswer)));
        if (result.RetryAfter is { } wait)
            response.Headers.RetryAfter = new RetryConditionHeaderValue(wait);
        return response;
    }

    private Task<BackupStoreResult> CallAsync(Guid device, string method, string[] route, System.Collections.Specialized.NameValueCollection query,
        byte[] body, CancellationToken ct)
    {
        var store = server.Get<BackupStoreService>();
        T Read<T>() => BackupJson.Deserialize<T>(body)!;
        return (method, route) switch
        {
            ("POST", ["roots"]) => store.RootsAsync(device, Read<BackupRootsRequest>(), ct),
            ("GET", ["roots", var root, "files"]) => store.FilesAsync(device, root, long.Parse(query["after"]!), int.Parse(query["limit"]!), ct),
            ("GET", ["roots", var root, "deleted"]) => store.DeletedAsync(device, root, query["cursor"] ?? "0", ct),
            ("POST", ["changes"]) => store.ChangesAsync(device, Read<BackupChangesRequest>(), ct),
            ("POST", ["uploads"]) => store.OpenUploadAsync(device, Read<BackupUploadRequest>(), ct),
            ("PUT", ["uploads", var upload, "chunks", var i]) => store.PutChunkAsync(device, upload, int.Parse(i), body, ct),
            ("POST", ["uploads", var upload, "commit"]) => store.CommitAsync(device, upload, Read<BackupCommitRequest>(), ct),
            ("GET", ["uploads", var upload]) => store.UploadStatusAsync(device, upload, ct),
            ("DELETE", ["uploads", var upload]) => store.AbortUploadAsync(device, upload, ct),
            ("POST", ["reports"]) => store.ReportsAsync(device, Read<BackupReportsRequest>(), ct),
            ("GET", ["revisions", var revision]) => store.ManifestAsync(device, long.Parse(revision), ct),
            ("GET", ["revisions", var revision, "chunks", var i]) => store.RevisionChunkAsync(device, long.Parse(revision), int.Parse(i), ct),
            ("GET", ["files", var file, "revisions"]) => store.FileRevisionsAsync(device, long.Parse(file), query["cursor"] ?? "0", ct),
            _ => Task.FromResult(BackupStoreResult.Fail(404, "not_found")),
        };
    }
}
