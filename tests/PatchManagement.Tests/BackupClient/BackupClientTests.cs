using Microsoft.EntityFrameworkCore;
using Patch.Management.Client.Backup;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Client.Backup.Restore;
using Patch.Management.Client.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Licensing;
using Patch.Management.Server.Backup;
using PatchManagement.Tests.BackupServer;

namespace PatchManagement.Tests.BackupClient;

[Collection(BackupClientCollection.Name)]
public sealed class BackupClientTests(BackupServerHost server) : IClassFixture<BackupServerHost>, IDisposable
{
    private const string Site = "site-1";
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>The server's licence, shared by the tests of the class, holds no entitlement of this test's past its end.</summary>
    public void Dispose() => server.Get<IPmLicense>().Offer(null, nameof(BackupClientTests), Site);

    /// <summary>
    /// The client enrolls over the LAN and, once approved, is active; its own backup run stops at the
    /// server's licence gate (no policy), a queued restore waits at its own, and the diagnostics answer
    /// beside that gate (the other BK_ commands' refusals: BackupConsoleTests).
    /// </summary>
    [Fact]
    public async Task EnrollsOverTheLanThenTheLicenceGatesRefuse()
    {
        using var client = new BackupClientHost(server);
        await client.EnrollAsync(server);
        Assert.Equal("idle", client.Get<BackupEnrollment>().State);

        var coordinator = client.Get<BackupCoordinator>();
        Assert.Equal(BackupRunStatus.NotReady, await coordinator.RunAsync(BackupRunKind.Run, kicked: true, None));
        Assert.Equal("no_policy", coordinator.Snapshot.State);
        var restores = client.Get<BackupRestoreEngine>();
        var (code, queued) = await restores.QueueAsync(new BackupRestoreTicket(7, null, Guid.NewGuid().ToString("D"), "copy",
            BackupClientHost.Sid, 1001, false), None);
        await restores.RunQueuedAsync(None);
        Assert.Equal(("accepted", "queued"), (code, (await restores.FindAsync(queued!.restore_id, None))!.state));

        var commands = client.Get<IBackupTrayCommands>();
        var caller = new WuPipeCaller { ProcessId = 1, SessionId = 1001, UserSid = BackupClientHost.Sid };
        async Task<BackupTrayResponse> Send(string line)
        {
            Assert.True(BackupTrayContract.TryParse(line, out var request), line);
            return await commands.HandleAsync(request, caller, None);
        }
        var diag = (await Send("BK_DIAG")).Diag!;
        Assert.Equal(("active", "idle", false, true), (diag.Activation, diag.Enrollment, diag.License!.Licensed, diag.IndexReady));
    }

    /// <summary>
    /// Past both licence gates by the test's own grant to each host's licence, the coordinator's runs over
    /// the server's routes: the Documents go up and the index holds them synced; a changed file goes up
    /// again as a second revision and a deleted one is sent as a tombstone; the first revision, queued
    /// and run by the restore engine, comes back byte for byte.
    /// </summary>
    [Fact]
    public async Task ARunUploadsTheFolderThenAChangeAndADeletionAndARevisionRestores()
    {
        using var client = new BackupClientHost(server);
        await client.EnrollAsync(server);
        var entitlement = new PmEntitlementWire { SiteRef = Site, Features = ["backup", "backup_client"] };
        foreach (var licence in new[] { server.Get<IPmLicense>(), client.Get<IPmLicense>() })
            licence.Offer(entitlement, nameof(BackupClientTests), Site);
        Directory.CreateDirectory(Path.Combine(client.Documents, "sub"));
        await File.WriteAllTextAsync(Path.Combine(client.Documents, "a.txt"), "first");
        await File.WriteAllTextAsync(Path.Combine(client.Documents, "sub", "b.txt"), "beta");
        var coordinator = client.Get<BackupCoordinator>();

        Assert.Equal(BackupRunStatus.Ran, await coordinator.RunAsync(BackupRunKind.Run, kicked: true, None));
        var index = client.Get<BackupIndexStore>();
        string rootId;
        await using (var db = index.CreateContext())
        {
            rootId = (await db.Roots.SingleAsync(r => r.policy_hint == "documents")).root_id;
            Assert.Equal(["a.txt", @"sub\b.txt"], await db.Entries.Where(e => !e.is_dir && e.state == "synced" && e.server_file_id != null)
                .OrderBy(e => e.rel_path).Select(e => e.rel_path).ToListAsync());
        }
        Assert.Equal(0, client.Get<BackupReportOutbox>().Count);
        Assert.Equal(["a.txt", @"sub\b.txt"], await ServerPathsAsync(client, rootId));

        await File.WriteAllTextAsync(Path.Combine(client.Documents, "a.txt"), "second, longer");
        File.Delete(Path.Combine(client.Documents, "sub", "b.txt"));
        Assert.Equal(BackupRunStatus.Ran, await coordinator.RunAsync(BackupRunKind.Run, kicked: true, None));
        Assert.Equal(["a.txt"], await ServerPathsAsync(client, rootId));
        var store = server.Get<BackupStoreService>();
        var deleted = (BackupDeletedResponse)(await store.DeletedAsync(client.DeviceId, rootId, "0", None)).Body!;
        Assert.Equal(@"sub\b.txt", Assert.Single(deleted.Items!).Path);
        long fileId;
        await using (var db = index.CreateContext())
        {
            Assert.Equal([("ok", 2L), ("ok", 1L)], (await db.Runs.OrderBy(r => r.started_ms).ToListAsync()).Select(r => (r.outcome, r.files_uploaded)));
            fileId = (await db.Entries.SingleAsync(e => e.rel_path == "a.txt")).server_file_id!.Value;
        }
        var versions = (BackupRevisionsResponse)(await store.FileRevisionsAsync(client.DeviceId, fileId, "0", None)).Body!;
        Assert.Equal(2, versions.Items!.Count);

        var restores = client.Get<BackupRestoreEngine>();
        var (_, queued) = await restores.QueueAsync(new BackupRestoreTicket(versions.Items[1].RevisionId, fileId, rootId, "copy",
            BackupClientHost.Sid, 1001, false), None);
        await restores.RunQueuedAsync(None);
        var restored = (await restores.FindAsync(queued!.restore_id, None))!;
        Assert.Equal(("done", "first"), (restored.state, await File.ReadAllTextAsync(restored.target_path!)));
    }

    /// <summary>
    /// Answers nobody signed for the device are not believed: an unsigned hello does not turn the backup
    /// on, a plain 404 (a server without backup routes) turns it off, and a run meeting either stops as
    /// a transport or dormant stop.
    /// </summary>
    [Fact]
    public async Task UnsignedAnswersAreNotBelieved()
    {
        using var client = new BackupClientHost(server);
        var answer = new Unsigned { Status = System.Net.HttpStatusCode.OK };
        var wire = client.Create<BackupServerClient>((IHttpClientFactory)answer);
        var activation = client.Get<BackupActivation>();
        var enrollment = client.Create<BackupEnrollment>(wire);
        await enrollment.ProbeAsync(server.Host.Address, None);
        Assert.Equal(BackupActivationState.Dormant, activation.State);
        var reply = await wire.HelloAsync(server.Host.Address, None);
        Assert.Equal(BackupAnswerKind.Decoy, reply.Kind);
        var policy = new BackupEffectivePolicy();
        var run = new BackupRunContext(server.Host.Address, new BackupDeviceSession(Guid.NewGuid().ToString("D"), null!), policy,
            new BackupTransferBudget(TimeProvider.System, policy, null));
        Assert.True(run.StopOnNonAnswer(reply));
        Assert.Equal(BackupTransferStop.Transport, run.Stop);

        activation.Activate();
        answer.Status = System.Net.HttpStatusCode.NotFound;
        await enrollment.ProbeAsync(server.Host.Address, None);
        Assert.Equal(BackupActivationState.Dormant, activation.State);
    }

    /// <summary>
    /// The policy becomes this machine's roots: each person's known folders, a fixed folder only inside
    /// a folder this machine's administrator allows and never around the system's own; values kept
    /// within the device's limits.
    /// </summary>
    [Fact]
    public void ThePolicyKeepsToTheMachinesRules()
    {
        using var client = new BackupClientHost(server);
        var allowed = Path.Combine(client.Folder, "data");
        File.WriteAllText(Path.Combine(client.Folder, "registry.json"),
            $$$"""{"SOFTWARE\\GaldaTro\\PatchManagement\\Config\\Backup": {"AllowedRoots": ["{{{allowed}}}", "/usr"]}}""");
        var policy = client.Get<BackupPolicyCheck>().Apply(new BackupPolicy
        {
            Roots =
            [
                new BackupPolicyRoot { Kind = "known_folder", Folder = "documents" },
                new BackupPolicyRoot { Kind = "known_folder", Folder = "music" },
                new BackupPolicyRoot { Kind = "fixed", Path = Path.Combine(allowed, "logs") },
                new BackupPolicyRoot { Kind = "fixed", Path = Path.Combine(client.Folder, "elsewhere") },
                new BackupPolicyRoot { Kind = "fixed", Path = "/usr/share" },
            ],
            IntervalS = 1, RunMaxMin = 100_000, RestoreModes = ["copy", "erase"],
        });
        Assert.Equal(new (string, string?, string)[] { ("known_folder", BackupClientHost.Sid, client.Documents), ("fixed", null, Path.Combine(allowed, "logs")) },
            policy.Roots.Select(r => (r.Kind, r.OwnerSid, r.Path)));
        Assert.Equal(3, policy.RefusedRoots);
        Assert.Equal((TimeSpan.FromMinutes(5), TimeSpan.FromDays(1), "copy"), (policy.Interval, policy.RunMax, Assert.Single(policy.RestoreModes)));
    }

    /// <summary>An answer signed by nobody, with a status the test sets.</summary>
    private sealed class Unsigned : HttpMessageHandler, IHttpClientFactory
    {
        public System.Net.HttpStatusCode Status { get; set; }

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(Status)
            {
                Content = new ByteArrayContent(BackupJson.Serialize(new BackupHelloResponse { ServerKeyId = "k" }))
            });
    }

    private async Task<List<string>> ServerPathsAsync(BackupClientHost client, string rootId)
        => [.. ((BackupFilesResponse)(await server.Get<BackupStoreService>().FilesAsync(client.DeviceId, rootId, 0, 1000, None)).Body!)
            .Items!.Select(i => i.Path!).Order(StringComparer.Ordinal)];
}
