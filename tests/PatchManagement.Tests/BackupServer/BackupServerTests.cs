using System.Security.Cryptography;
using Microsoft.Extensions.Configuration;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.Core.Backup;
using Patch.Management.Server.Backup;
using PatchManagement.Server.Stubs;

namespace PatchManagement.Tests.BackupServer;

public sealed class BackupServerTests(BackupServerHost server) : IClassFixture<BackupServerHost>
{
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>A device enrolls through the PM client's own backup client (011), is approved through the
    /// console's admin pipe transport (010), then reads itself sealed; the data routes refuse it while the
    /// site holds no backup entitlement.</summary>
    [Fact]
    public async Task EnrollApproveOverTheAdminPipeThenTheLicenceGateRefuses()
    {
        var client = server.DeviceClient();
        var ip = server.Host.Address;
        Assert.Equal((BackupAnswerKind.PreAuth, 200), Answer(await client.HelloAsync(ip, None)));
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var enroll = await client.EnrollAsync(ip, Enrollment(key), None);
        Assert.Equal((BackupAnswerKind.PreAuth, 201), Answer(enroll));
        var enrolled = enroll.Read<BackupEnrollResponse>()!;
        using var session = new BackupDeviceIdentity
        {
            DeviceId = enrolled.DeviceId, KxPrivate = key.ExportPkcs8PrivateKey(), ServerKxPub = enrolled.ServerKxPub
        }.OpenSession()!;
        Assert.Equal("bkp_device_pending", (await client.MeAsync(ip, session, None)).Error);

        var pipe = new AdminPipeTransport(server.Host.App.Configuration["Backup:AdminPipe"]!, _ => true);
        var answer = BackupJson.Deserialize<BackupAdminResponse>(await pipe.ExchangeAsync(
            BackupJson.Serialize(new BackupAdminRequest { Op = "approve", DeviceId = enrolled.DeviceId }), None))!;
        Assert.True(answer.Ok, answer.Code);

        Assert.Equal("active", (await client.MeAsync(ip, session, None)).Body?.Status);
        var policy = await client.PolicyAsync(ip, session, null, None);
        Assert.Equal((BackupAnswerKind.Sealed, 403, "not_licensed"), (policy.Kind, policy.Status, policy.Error));
    }

    /// <summary>Below the licence gate, the host's own store: a two-chunk file goes up, a bad chunk is
    /// refused, the commit checks the whole file, the revision restores byte for byte; a deletion while the
    /// root is missing waits for the administrator, whose release applies it.</summary>
    [Fact]
    public async Task UploadCommitRestoreAndAHeldDeletion()
    {
        var store = server.Get<BackupStoreService>();
        var deviceId = Guid.NewGuid();
        var rootId = Guid.NewGuid().ToString("D");
        Assert.Equal(200, (await store.RootsAsync(deviceId, new BackupRootsRequest
        {
            Roots = [new BackupRootRegistration { RootId = rootId, Kind = "known_folder", DisplayName = "Documents" }]
        }, None)).Status);

        var content = RandomNumberGenerator.GetBytes(BackupStoreService.ChunkBytes + 1000);
        byte[][] chunks = [content[..BackupStoreService.ChunkBytes], content[BackupStoreService.ChunkBytes..]];
        var request = new BackupUploadRequest
        {
            RootId = rootId, Path = @"Reports\voyage.xlsx", Size = content.Length, MtimeMs = 1_700_000_000_000,
            ChunkBytes = BackupStoreService.ChunkBytes, FileSha256 = BackupCrypto.Sha256Hex(content),
            Chunks = [.. chunks.Select((c, i) => new BackupChunkInfo { I = i, Len = c.Length, Sha256 = BackupCrypto.Sha256Hex(c) })]
        };
        var opened = (await store.OpenUploadAsync(deviceId, request, None)).Body as BackupUploadOpenedResponse;
        Assert.Equal([0, 1], opened!.Needed);
        Assert.Equal("chunk_hash_mismatch", (await store.PutChunkAsync(deviceId, opened.UploadId!, 1, chunks[0][..1000], None)).Error);
        Assert.Equal(200, (await store.PutChunkAsync(deviceId, opened.UploadId!, 0, chunks[0], None)).Status);
        var commit = new BackupCommitRequest { FileSha256 = request.FileSha256, Size = content.Length };
        Assert.Equal([1], ((await store.CommitAsync(deviceId, opened.UploadId!, commit, None)).Body as BackupUploadIncompleteError)!.Needed);
        Assert.Equal(200, (await store.PutChunkAsync(deviceId, opened.UploadId!, 1, chunks[1], None)).Status);
        var done = (await store.CommitAsync(deviceId, opened.UploadId!, commit, None)).Body as BackupCommitResponse;

        var manifest = (await store.ManifestAsync(deviceId, done!.RevisionId, None)).Body as BackupRevisionManifestResponse;
        Assert.Equal((@"Reports\voyage.xlsx", rootId, 2), (manifest!.Path, manifest.RootId, manifest.Chunks!.Count));
        var restored = new List<byte>();
        foreach (var chunk in manifest.Chunks)
            restored.AddRange((await store.RevisionChunkAsync(deviceId, done.RevisionId, chunk.I, None)).Raw!);
        Assert.Equal(content, restored.ToArray());
        Assert.IsType<BackupUploadUnchangedResponse>((await store.OpenUploadAsync(deviceId, request, None)).Body);

        var gone = new BackupChangesRequest
        {
            RootId = rootId, BatchId = Guid.NewGuid().ToString("D"), RootState = "missing",
            Tombstones = [new BackupTombstone { FileId = done.FileId, AbsentSinceMs = 1 }]
        };
        var held = (await store.ChangesAsync(deviceId, gone, None)).Body as BackupChangesHeldResponse;
        Assert.True(held!.Held);
        Assert.Single(Files(await store.FilesAsync(deviceId, rootId, 0, 1000, None)));
        Assert.Equal("accepted", await server.Get<BackupAdminActions>().DecideHoldAsync(Guid.Parse(held.HoldId!), release: true, None));
        Assert.Empty(Files(await store.FilesAsync(deviceId, rootId, 0, 1000, None)));
        var deleted = (await store.DeletedAsync(deviceId, rootId, "0", None)).Body as BackupDeletedResponse;
        Assert.Equal(done.RevisionId, Assert.Single(deleted!.Items!).RevisionId);
        Assert.Equal(2, ((await store.ChangesAsync(deviceId, gone, None)).Body as BackupChangesResponse)!.Generation);
    }

    /// <summary>The same key sent again from its machine is answered its device; from another machine it is a conflict.</summary>
    [Fact]
    public async Task EnrollmentReplayAndConflict()
    {
        var enrollment = server.Get<BackupEnrollmentService>();
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var request = Enrollment(key);
        var first = await enrollment.EnrollAsync(request, null, None);
        var again = await enrollment.EnrollAsync(request, null, None);
        Assert.Equal((BackupEnrollOutcome.Created, BackupEnrollOutcome.Replayed), (first.Outcome, again.Outcome));
        Assert.Equal(first.Response!.DeviceId, again.Response!.DeviceId);
        request.MachineUid = Guid.NewGuid().ToString("D");
        Assert.Equal(BackupEnrollOutcome.Conflict, (await enrollment.EnrollAsync(request, null, None)).Outcome);
    }

    /// <summary>The --backup-approve switch, as the server's start runs it off Windows, approves a pending
    /// device in the host's database and audits it.</summary>
    [Fact]
    public async Task CliApprovesAPendingDevice()
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var enrolled = await server.Get<BackupEnrollmentService>().EnrollAsync(Enrollment(key), null, None);
        var id = enrolled.Response!.DeviceId;
        var output = new StringWriter();
        var error = new StringWriter();
        var exit = UnixBackupDeviceCommand.Run(["--backup-approve", id, "--ConnectionStrings:Default=" + server.Host.ConnectionString,
            "--Server:StoreFolder=" + server.Host.StoreFolder], output, error);

        Assert.True(exit == 0, error.ToString());
        Assert.Equal("active", server.Host.Query<string>($"SELECT status FROM \"BackupDevice\" WHERE device_id = '{id}'").Single());
        Assert.Contains("ADM_DEVICE_APPROVE", File.ReadAllText(Path.Combine(server.Host.StoreFolder, "auth", "backup-audit", "backup-audit.log")));
    }

    private static BackupEnrollRequest Enrollment(ECDiffieHellman key) => new()
    {
        KxPub = key.PublicKey.ExportSubjectPublicKeyInfo(), MachineUid = Guid.NewGuid().ToString("D"),
        MachineFingerprint = BackupCrypto.Sha256Hex(Guid.NewGuid().ToByteArray()), Hostname = "vessel-pc-1", AgentVersion = "1.0"
    };

    private static (BackupAnswerKind, int) Answer(BackupLanReply reply) => (reply.Kind, reply.Status);

    private static List<BackupFileItem> Files(BackupStoreResult result) => ((BackupFilesResponse)result.Body!).Items!;
}
