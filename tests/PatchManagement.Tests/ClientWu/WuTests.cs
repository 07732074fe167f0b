using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Patch.Management.Client.Timing;
using Patch.Management.Client.WindowsUpdate;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.WindowsUpdate;
using PatchManagement.Tests.Client;

namespace PatchManagement.Tests.ClientWu;

/// <summary>
/// The client's Windows Update as its start composes it, in the running client host against the running
/// server: the inventory job, the status pipe answering the tray (GET_STATUS, REBOOT_ and WU_ lines), the
/// operator's restart countdown, and below the signed-policy gate (which no answer passes here: the
/// pinned roots hold none) a lab-ring release installed on the host stand-in and restarted.
/// </summary>
[Collection(PmClientCollection.Name)]
public sealed class WuTests(PmClientHost client)
{
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    private static readonly string Host = WuHostname.Normalize(Dns.GetHostName())!;

    private string Content => Path.Combine(client.Folder, "json", "wu", "content");
    private WuInstallState Install => client.Get<WuInstallStateStore>().Load();

    [Fact]
    public async Task InventoryIsCollectedPostedAndStoredByTheServer()
    {
        HostState(new { arch = "x64", lastBoot = "2026-03-01T06:00:00Z" }, ubr: 4000);

        await client.RunJob(ClientTimings.WuJob);

        var stored = client.Server.Query<string>($"SELECT json::text FROM \"WuHostInventory\" WHERE hostname = '{Host}'");
        using var inventory = JsonDocument.Parse(Assert.Single(stored));
        var root = inventory.RootElement;
        Assert.Equal((26100, 4000, "x64", "Client", "client"), (root.GetProperty("current_build").GetInt32(), root.GetProperty("ubr").GetInt32(),
            root.GetProperty("arch").GetString(), root.GetProperty("installation_type").GetString(), root.GetProperty("wu_role").GetString()));
        Assert.Equal("wu-inventory-v1", root.GetProperty("agent_capabilities").GetString());
    }

    [Fact]
    public async Task OperatorRestartCountdownIsPostponedThenRunFromTheTray()
    {
        NextBoot();
        var uid = "restart-" + Guid.NewGuid().ToString("N")[..8];
        var now = DateTimeOffset.UtcNow;
        Directory.CreateDirectory(Content);
        File.WriteAllText(Path.Combine(client.Folder, "json", "wu", "pm-reboot.json"), JsonSerializer.Serialize(new
        {
            seq = now.UtcTicks,
            expires_at = now.AddHours(1),
            remote_reboot_enabled = true,
            requests = new[]
            {
                new { action_uid = uid, hostname = Host, mode = "graceful", timer_minutes = 15, max_postpones = 2, max_postpone_minutes = 60,
                    host_class = "office", not_after_utc = now.AddHours(1) },
            },
        }));

        await client.RunJob(ClientTimings.WuRebootJob);
        var reboot = (await ClientStatusPipeClient.GetStatusAsync())!.Reboot!;
        Assert.Equal(("countdown", true, 2, 60), (reboot.State, reboot.CanPostpone, reboot.PostponesLeft, reboot.PostponeMinutesLeft));

        var postponed = (await ClientStatusPipeClient.SendRebootCommandAsync("REBOOT_POSTPONE:30"))!;
        Assert.True(postponed.Ok);
        Assert.InRange(postponed.AtUtc!.Value, now.AddMinutes(29), DateTimeOffset.UtcNow.AddMinutes(30));
        // 30 of the 60 minutes are left.
        Assert.Equal("invalid_minutes", (await ClientStatusPipeClient.SendRebootCommandAsync("REBOOT_POSTPONE:45"))!.Code);
        Assert.Equal(("postponed", 1, 30), ((await ClientStatusPipeClient.GetStatusAsync())!.Reboot is { } r ? (r.State, r.PostponesLeft, r.PostponeMinutesLeft) : default));

        Assert.True((await ClientStatusPipeClient.SendRebootCommandAsync("REBOOT_NOW"))!.Ok);
        Assert.Equal("restart " + WuRebootRequests.RestartMessage, Actions().Last());
        NextBoot();
        await client.RunJob(ClientTimings.WuRebootJob);

        var reports = await client.Get<WuRebootRequests>().PendingAsync(200, CancellationToken.None);
        Assert.Equal([("countdown", null), ("postponed", null), ("rebooting", "user_restart_now"), ("done", "rebooted")],
            reports.Where(x => x.ActionUid == uid).Select(x => (x.State, x.Reason)));
        Assert.Null((await ClientStatusPipeClient.GetStatusAsync())!.Reboot);
        Assert.Equal("no_request", (await ClientStatusPipeClient.SendRebootCommandAsync("REBOOT_NOW"))!.Code);
    }

    [Fact]
    public async Task LabReleaseInstallsOnTheHostStandInAndIsRestartedFromTheTray()
    {
        NextBoot();
        var release = Stage(out var file);
        // The line's signed rule comes before DISM's own: this code blocks the install.
        HostState(new { systemFreeBytes = 50_000_000_000L, exitCodes = new { dism = unchecked((int)0x800F0922) } }, ubr: 4000);
        await BehindTheGate(Assignment(release, file));
        Assert.Equal(("blocked", "system_reserved_full", "0x800F0922"), (Install.Phase, Install.Reason, Install.Code));

        // DISM's 3010: installed, waiting for a restart, which the unverified policy leaves to the user.
        HostState(new { systemFreeBytes = 50_000_000_000L, exitCodes = new { dism = 3010 } }, ubr: 4000);
        await BehindTheGate(Assignment(release, file));
        Assert.Equal(("pending_reboot", "0x00000BC2"), (Install.Phase, Install.Code));
        Assert.Equal(2, Actions().Count(line => line.StartsWith("dism /Online /Add-Package /PackagePath:" + Path.Combine(Content, file.FileName!))));
        var wu = (await ClientStatusPipeClient.GetStatusAsync())!.Wu!;
        Assert.Equal((true, "notify", true, Install.Cycle), (wu.RebootPending, wu.RebootMode, wu.CanRebootNow, wu.Marker));

        Assert.Equal("stale", (await ClientStatusPipeClient.SendWuCommandAsync(WuPipeCommands.RebootNow + "other"))!.Code);
        Assert.True((await ClientStatusPipeClient.SendWuCommandAsync(WuPipeCommands.RebootNow + wu.Marker))!.Ok);
        Assert.Equal("restart " + WuRebootCoordinator.RestartMessage, Actions().Last());

        // The next boot is on the target UBR.
        NextBoot();
        client.Registry.SetDword(CurrentVersion + @"\UBR", 4100);
        await BehindTheGate(null);
        Assert.Equal("installed", Install.Phase);
        Assert.False((await ClientStatusPipeClient.GetStatusAsync())!.Wu!.RebootPending);
    }

    [Fact]
    public async Task NothingInstallsWithoutTheSignedPolicy()
    {
        var agent = client.Get<WuAgent>();
        var release = Stage(out var file);
        HostState(new { systemFreeBytes = 50_000_000_000L }, ubr: 4000);
        var runs = Actions().Length;

        // A policy whose signer is no certificate at all.
        var signed = Assignment(release, file);
        var signer = RandomNumberGenerator.GetBytes(64);
        (signed.Envelope, signed.SignerCert, signed.KeyId, signed.EnvelopeSig) = ("""{"policy_seq":1}""", Convert.ToBase64String(signer),
            Convert.ToHexStringLower(SHA256.HashData(signer)), Convert.ToBase64String(RandomNumberGenerator.GetBytes(64)));
        Assert.False(client.Get<WuSignedPolicyCheck>().Apply(signed, Host, null, false, null, out var problem));
        Assert.Equal("signer_cert", problem);
        await agent.ActAsync(signed, null, Dns.GetHostName(), CancellationToken.None);

        // An unsigned answer, even for the lab ring: the roots are pinned.
        await agent.ActAsync(Assignment(release, file), null, Dns.GetHostName(), CancellationToken.None);

        Assert.Equal(runs, Actions().Length);
        Assert.NotEqual(release, Install.ReleaseId);
    }

    // What the WU run does with an assignment its signed-policy check let through.
    private async Task BehindTheGate(WuAssignmentResponse? assignment)
    {
        await client.Get<WuInstallEngine>().RunAsync(assignment, CancellationToken.None);
        await client.Get<WuRebootCoordinator>().RunAsync(null, assignment, CancellationToken.None);
    }

    // The host as the stand-ins give it: the WU host state file, Windows 11 24H2 at the given UBR.
    private void HostState(object state, int ubr)
    {
        File.WriteAllText(Path.Combine(client.Folder, "wu-host.json"), JsonSerializer.Serialize(state));
        client.Registry.SetRegistryValue(CurrentVersion + @"\CurrentBuildNumber", "26100");
        client.Registry.SetRegistryValue(CurrentVersion + @"\InstallationType", "Client");
        client.Registry.SetDword(CurrentVersion + @"\UBR", ubr);
    }

    private void NextBoot()
    {
        const string key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters";
        client.Registry.SetDword(key + @"\BootId", (client.Registry.GetDword(key, "BootId") ?? 0) + 1);
    }

    private string[] Actions()
    {
        var log = Path.Combine(client.Folder, "wu-actions.log");
        return File.Exists(log) ? File.ReadAllLines(log) : [];
    }

    // A release's package staged in the content folder, as its content arrives there.
    private long Stage(out WuAssignmentFile file)
    {
        var release = DateTime.UtcNow.Ticks;
        var bytes = RandomNumberGenerator.GetBytes(1024);
        file = new WuAssignmentFile { Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)), Size = bytes.Length, Role = "payload", Order = 1,
            FileName = $"windows11.0-kb{release % 1_000_000:D6}-x64.cab" };
        Directory.CreateDirectory(Content);
        File.WriteAllBytes(Path.Combine(Content, file.FileName), bytes);
        return release;
    }

    // The server's answer for the lab ring, without a signed policy: the release, an open install window.
    private static WuAssignmentResponse Assignment(long release, WuAssignmentFile file) => new()
    {
        SiteRef = "site-1",
        ServerNowUtc = DateTimeOffset.UtcNow,
        ExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
        Ring = "lab",
        HostClass = "office",
        InteractiveCommands = true,
        AllowUserReboot = true,
        Reboot = new WuAssignmentReboot { Mode = "scheduled" },
        InstallIntervalsUtc = [[DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1)]],
        Target = new WuAssignmentTarget
        {
            ReleaseId = release, Kb = "KB5050001", Line = "w11-24h2-x64", TargetUbr = 4100, Installer = "dism", LineBuilds = [26100],
            Files = [file],
            ExitCodes = [new WuExitCodeRule { Code = "0x800f0922", Outcome = "blocked", Reason = "system_reserved_full" }],
        },
    };
}
