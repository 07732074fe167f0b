using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.BackupConsole.Pipes;
using Patch.Management.BackupConsole.States;
using Patch.Management.BackupConsole.ViewModels;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Licensing;
using Patch.Management.Server.Backup;
using PatchManagement.Tests.BackupServer;

namespace PatchManagement.Tests.BackupConsole;

/// <summary>
/// The server-mode pages of the backup console (010's view models, as 009's window composes them) over
/// 010's admin pipe transport, answered by the running PM server with its backup module on; the
/// administrator's dialogs answer from a script.
/// </summary>
public sealed class AdminPagesTests(BackupServerHost server) : IClassFixture<BackupServerHost>
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly ScriptedDialogs _dialogs = new();

    /// <summary>Devices, Device and Overview: two enrolled devices wait; one is approved, the other adopts
    /// into it (a reinstalled PC), then it is revoked from its own page.</summary>
    [Fact]
    public async Task DevicesApprovedAdoptedAndRevokedThroughTheirPages()
    {
        var console = Console();
        var (first, second) = (await EnrollAsync("vessel-a"), await EnrollAsync("vessel-b"));
        await console.OpenAsync(AdminPage.Overview);
        Assert.True(console.Overview.HasPending, console.Overview.Error);
        await console.OpenAsync(console.Devices);
        DeviceRow Row(string id) => console.Devices.Devices.Single(d => d.Id == id);
        Assert.True(Row(first).IsPending && Row(second).IsPending);

        _dialogs.Reasons.Enqueue("Key checked on the bridge PC");
        await console.Devices.ApproveCommand.ExecuteAsync(Row(first));
        Assert.Equal(("Approved", Tone.Ok), (Row(first).State.Text, console.Shell.FootTone));
        var newKey = Row(second).Thumbprint;
        _dialogs.Choice = options => options.Single(o => o.Key == first).Key;
        _dialogs.Reasons.Enqueue("Reinstalled");
        await console.Devices.AdoptCommand.ExecuteAsync(Row(second));
        Assert.DoesNotContain(console.Devices.Devices, d => d.Id == second);
        Assert.Equal(newKey, Row(first).Thumbprint);

        await console.OpenDeviceAsync(Row(first));
        Assert.Same(console.Device, console.Current);
        _dialogs.Reasons.Enqueue("Left the fleet");
        await console.Device.RevokeCommand.ExecuteAsync(null);
        Assert.Equal("Revoked", console.Device.Row!.State.Text);
        Assert.False(console.Device.RevokeCommand.CanExecute(null));
    }

    /// <summary>Holds: a deletion held while a backed-up folder is missing shows with its device; the
    /// rejection keeps the file.</summary>
    [Fact]
    public async Task AHeldDeletionRejectedThroughTheHoldsPage()
    {
        var device = Guid.Parse(await EnrollAsync("vessel-h"));
        var (store, rootId) = (server.Get<BackupStoreService>(), await RootAsync(device, null));
        var file = (await UploadAsync(device, rootId, "log.txt", RandomNumberGenerator.GetBytes(1000))).FileId;
        await store.ChangesAsync(device, new BackupChangesRequest
        {
            RootId = rootId, BatchId = Guid.NewGuid().ToString("D"), RootState = "missing",
            Tombstones = [new BackupTombstone { FileId = file, AbsentSinceMs = 1 }]
        }, None);

        var console = Console();
        await console.OpenAsync(console.Holds);
        var hold = console.Holds.Holds.Single(h => h.Hold.DeviceId == device.ToString("D"));
        Assert.Equal(("vessel-h", "A backed-up folder is missing"), (hold.Device, hold.Kind.Text));
        _dialogs.Reasons.Enqueue("The folder moved to another disk");
        await console.Holds.RejectCommand.ExecuteAsync(hold);
        Assert.DoesNotContain(console.Holds.Holds, h => h.Hold.HoldId == hold.Hold.HoldId);
        Assert.Single(((BackupFilesResponse)(await store.FilesAsync(device, rootId, 0, 10, None)).Body!).Items!);
    }

    /// <summary>Device, its files (the operator Explorer over the admin pipe): a folder, a file's versions and a
    /// deleted file; a copy and a Replace sent with the administrator's reasons reach the device's own route and
    /// the audit, behind the licence this test grants; a cancelled reason sends nothing.</summary>
    [Fact]
    public async Task ADevicesFilesListedAndRestoredThroughTheOperatorExplorer()
    {
        server.Get<IPmLicense>().Offer(new PmEntitlementWire { SiteRef = "site-1", Features = ["backup"] }, "test", "site-1");
        var session = await SessionAsync("vessel-f");
        var device = Guid.Parse(session.DeviceId);
        var rootId = await RootAsync(device, "bosun");
        var first = await UploadAsync(device, rootId, @"Reports\voyage.txt", "first"u8.ToArray());
        await UploadAsync(device, rootId, @"Reports\voyage.txt", "second"u8.ToArray());
        var gone = await UploadAsync(device, rootId, "log.txt", "log"u8.ToArray());
        await server.Get<BackupStoreService>().ChangesAsync(device, new BackupChangesRequest
        {
            RootId = rootId, Tombstones = [new BackupTombstone { FileId = gone.FileId }]
        }, None);

        var console = Console();
        await console.Client.RequireAsync(AdminRequests.Approve(session.DeviceId, null));
        await console.OpenAsync(console.Devices);
        await console.OpenDeviceAsync(console.Devices.Devices.Single(d => d.Id == session.DeviceId));
        var explorer = console.Device.Explorer!;
        Assert.Equal(["Documents (bosun)", "Reports", "Deleted files"], explorer.Tree.Select(n => n.Name));
        var folder = Assert.Single(explorer.Entries).Entry;
        Assert.Equal(("Reports", true, 1L), (folder.Name, folder.Dir, folder.Files));
        var file = Assert.Single((await explorer.Source.ListAsync(ExplorerSource.Child(new ExplorerFolder(rootId, 0, "", "Documents"), folder))).Value!);
        Assert.Equal(("voyage.txt", 6L), (file.Name, file.Size));
        var versions = (await explorer.Source.VersionsAsync(file)).Value!;
        Assert.Equal(2, versions.Count);
        var deleted = Assert.Single((await explorer.Source.DeletedAsync(rootId)).Value!);
        Assert.Equal(("log.txt", gone.RevisionId), (deleted.Path, deleted.RevisionId));

        _dialogs.Reasons.Enqueue("The report was overwritten by mistake");
        await explorer.Source.RestoreAsync(file, versions.Single(v => v.RevisionId == first.RevisionId), replace: false);
        Assert.Equal(Tone.Ok, console.Shell.FootTone);
        _dialogs.Reasons.Enqueue(null);
        await explorer.Source.RestoreDeletedAsync(deleted);

        // A Replace from the explorer's own command, confirmed for the device, not this PC.
        explorer.SelectedEntry = explorer.Entries.Single();
        await Until(() => explorer.Entries.Any(e => e.Name == "voyage.txt") && !explorer.IsBusy);
        explorer.SelectedEntry = explorer.Entries.Single();
        await Until(() => explorer.Versions.Count == 2 && !explorer.IsBusy);
        explorer.SelectedVersion = explorer.Versions.Single(v => v.Version.RevisionId == first.RevisionId);
        _dialogs.Reasons.Enqueue("Put the first report back in place");
        await explorer.ReplaceCommand.ExecuteAsync(null);
        Assert.StartsWith("The file on vessel-f is replaced by ", _dialogs.Confirmed.Single());
        Assert.Null(explorer.Error);

        var sent = (await server.DeviceClient().OperatorRestoresAsync(server.Host.Address, session, None)).Read<BackupOperatorRestoresResponse>();
        Assert.Equal([("copy", "The report was overwritten by mistake"), ("replace", "Put the first report back in place")],
            sent!.Items!.Select(r => (r.Mode, r.Reason)).Order());
        Assert.All(sent.Items!, r => Assert.Equal([first.RevisionId], r.Revisions!));
        await console.OpenAsync(console.Audit);
        Assert.Contains(console.Audit.Records, r => (r.Action, r.Target, r.Reason, r.Result.Text)
            == ("ADM_OPERATOR_RESTORE", "device " + session.DeviceId, "Put the first report back in place", "Done"));
    }

    private static async Task Until(Func<bool> done)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < deadline;)
            await Task.Delay(20);
    }

    /// <summary>Reads the admin pipe refuses: an unknown device (through the operator Explorer), a malformed
    /// folder id, a request with no op.</summary>
    [Fact]
    public async Task ReadsOfAnUnknownDeviceOrMalformedRequestsAreRefused()
    {
        var console = Console();
        var unknown = Guid.NewGuid().ToString("D");
        var roots = await new AdminExplorerSource(console.Client, new DeviceRow(new BackupAdminDevice { DeviceId = unknown }), _dialogs, _ => { })
            .RootsAsync();
        Assert.Equal(("not_found", AdminClient.Refusal("not_found")), (roots.Code, roots.Error));
        var pipe = new AdminPipeTransport(server.Host.App.Configuration["Backup:AdminPipe"]!, _ => true);
        foreach (var request in new[] { $$"""{"op":"files","device_id":"{{unknown}}","root_id":"Documents"}""", """{"op":null}""" })
            Assert.Equal("invalid_request", BackupJson.Deserialize<BackupAdminResponse>(await pipe.ExchangeAsync(Encoding.UTF8.GetBytes(request), None))!.Code);
    }

    /// <summary>Settings, Store, Cloud and Audit: a flag is turned on and waits for a restart, the cloud
    /// limits are stored from their dialog, and the audit log shows the change with its reason.</summary>
    [Fact]
    public async Task SettingsStoredThenShownInTheAuditLog()
    {
        var console = Console();
        await console.OpenAsync(console.Settings);
        SettingRow Row(SettingsPageViewModel page, string name) => page.Settings.Single(s => s.Name == name);
        Assert.Equal("Off", Row(console.Settings, "AllowUserExclusions").EffectiveText);
        _dialogs.Reasons.Enqueue("Crew asked to leave out media");
        await console.Settings.ToggleCommand.ExecuteAsync(Row(console.Settings, "AllowUserExclusions"));
        Assert.True(Row(console.Settings, "AllowUserExclusions") is { IsOn: true, RestartRequired: true }, console.Shell.FootText);
        Assert.True(console.Settings.RestartRequired);

        await console.OpenAsync(console.Store);
        Assert.Equal(["BackupRetentionDryRun", "BackupRetentionPaused"], console.Store.Settings.Select(s => s.Name));
        await console.OpenAsync(console.Cloud);
        _dialogs.Limits = new CloudLimits(512, null, 20_000, "22:00-06:00");
        _dialogs.Reasons.Enqueue("Satellite plan changed");
        await console.Cloud.EditLimitsCommand.ExecuteAsync(null);
        Assert.Equal((512L, "22:00-06:00"), (Row(console.Cloud, "CloudMaxKbps").StoredNumber, Row(console.Cloud, "CloudWindow").StoredText));
        Assert.Equal(20_000L, Row(console.Cloud, "CloudMonthlyMb").StoredNumber);

        await console.OpenAsync(console.Audit);
        var record = console.Audit.Records.First(r => r.Target == "setting AllowUserExclusions");
        Assert.Equal(("ADM_CONFIG_SET", "Crew asked to leave out media", "Done"), (record.Action, record.Reason, record.Result.Text));
        Assert.Equal("Satellite plan changed", console.Audit.Records.First(r => r.Target == "setting CloudWindow").Reason);
    }

    /// <summary>What the console refuses to send, as the server would refuse it.</summary>
    [Fact]
    public void RequestsOutsideTheContractAreNotBuilt()
    {
        Assert.NotNull(AdminRequests.ConfigSet("CloudWindow", null, "22:00-22:00", null).Error);
        Assert.NotNull(AdminRequests.ConfigSet("CloudMaxKbps", 63, null, null).Error);
        Assert.NotNull(AdminRequests.ConfigSet("AllowUserReplace", null, "1", null).Error);
        Assert.True(AdminRequests.ConfigSet("CloudWindow", null, "22:00-06:00", null).Ok);
        Assert.Equal("A reason is required.", AdminRequests.CheckReason("  ", required: true));
        Assert.Null(AdminRequests.CheckReason("", required: false));
        Assert.NotNull(AdminRequests.CheckReason("two\nlines", required: false));
    }

    private AdminConsoleViewModel Console() => new(new ShellViewModel(new ConsoleContext
    {
        Admin = new AdminPipeTransport(server.Host.App.Configuration["Backup:AdminPipe"]!, _ => true),
        Dialogs = _dialogs
    }, ConsoleMode.Server, null));

    private async Task<string> EnrollAsync(string hostname) => (await SessionAsync(hostname)).DeviceId;

    /// <summary>A device enrolled with the server, in the session its own routes are called in.</summary>
    private async Task<BackupDeviceSession> SessionAsync(string hostname)
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var enrolled = (await server.Get<BackupEnrollmentService>().EnrollAsync(new BackupEnrollRequest
        {
            KxPub = key.PublicKey.ExportSubjectPublicKeyInfo(), MachineUid = Guid.NewGuid().ToString("D"),
            MachineFingerprint = BackupCrypto.Sha256Hex(Guid.NewGuid().ToByteArray()), Hostname = hostname, AgentVersion = "1.0"
        }, null, None)).Response!;
        return new BackupDeviceIdentity
        {
            DeviceId = enrolled.DeviceId, KxPrivate = key.ExportPkcs8PrivateKey(), ServerKxPub = enrolled.ServerKxPub
        }.OpenSession()!;
    }

    /// <summary>The device's Documents, registered in the host's store as the device registers it.</summary>
    private async Task<string> RootAsync(Guid device, string? owner)
    {
        var rootId = Guid.NewGuid().ToString("D");
        await server.Get<BackupStoreService>().RootsAsync(device, new BackupRootsRequest
        {
            Roots = [new BackupRootRegistration { RootId = rootId, Kind = "known_folder", DisplayName = "Documents", OwnerName = owner }]
        }, None);
        return rootId;
    }

    /// <summary>One file of one chunk put in the host's store as the device's upload puts it.</summary>
    private async Task<BackupCommitResponse> UploadAsync(Guid device, string rootId, string path, byte[] content)
    {
        var store = server.Get<BackupStoreService>();
        var request = new BackupUploadRequest
        {
            RootId = rootId, Path = path, Size = content.Length, MtimeMs = 1_700_000_000_000, ChunkBytes = BackupStoreService.ChunkBytes,
            FileSha256 = BackupCrypto.Sha256Hex(content), Chunks = [new BackupChunkInfo { I = 0, Len = content.Length, Sha256 = BackupCrypto.Sha256Hex(content) }]
        };
        var upload = ((BackupUploadOpenedResponse)(await store.OpenUploadAsync(device, request, None)).Body!).UploadId!;
        await store.PutChunkAsync(device, upload, 0, content, None);
        return (BackupCommitResponse)(await store.CommitAsync(device, upload,
            new BackupCommitRequest { FileSha256 = request.FileSha256, Size = content.Length }, None)).Body!;
    }

    /// <summary>The administrator's answers: reasons in turn, a choice, the cloud limits typed.</summary>
    private sealed class ScriptedDialogs : IConsoleDialogs
    {
        public Queue<string?> Reasons { get; } = new();
        public Func<IReadOnlyList<DialogOption>, string?> Choice { get; set; } = _ => null;
        public CloudLimits? Limits { get; set; }

        public List<string> Confirmed { get; } = [];

        public bool Confirm(string title, string body, string confirmText, bool danger = false)
        {
            Confirmed.Add(body);
            return true;
        }
        public string? Choose(string title, string body, IReadOnlyList<DialogOption> options) => Choice(options);
        public string? AskReason(string title, string body, string confirmText, bool required, bool danger = false) => Reasons.Dequeue();
        public void ShowRecoveryCode(string title, string code) { }
        public CloudLimits? EditCloudLimits(CloudLimits current) => Limits;
    }
}
