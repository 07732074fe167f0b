using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Patch.Management.Client.Timing;
using Patch.Management.Client.WindowsUpdate;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;
using Patch.Management.Core.Tray;
using Patch.Management.Core.WindowsUpdate;
using PatchManagement.Tests.Client;

namespace PatchManagement.Tests.Tray;

/// <summary>
/// The PM tray (012) against the running client service: its exe under Mono refreshing from the status
/// pipe, the view it builds from that status, and its elevated save of the server address.
/// </summary>
[Collection(PmClientCollection.Name)]
public sealed class TrayTests(PmClientHost client)
{
    private static readonly string TrayDir = typeof(TrayTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Single(a => a.Key == "TrayDir").Value!;

    private static string PipeSocket(string folder) => Path.Combine(folder, "CoreFxPipe_" + ClientStatusPipeClient.PipeName);

    [Fact]
    public async Task TrayUnderMonoRefreshesItsStatusFromTheService()
    {
        // The tray finds the pipe in its TMPDIR: there a relay hands each request on to the service and notes it.
        var folder = Directory.CreateTempSubdirectory("pm-tray-").FullName;
        using var relay = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        relay.Bind(new UnixDomainSocketEndPoint(PipeSocket(folder)));
        relay.Listen();
        var seen = Channel.CreateUnbounded<(string Request, string Answer)>();
        _ = Task.Run(async () =>
        {
            while (true) _ = Relay(await relay.AcceptAsync(), seen.Writer);
        });
        // The agent id an earlier tray left in Mono's registry is now held by an unrelated process, this test's.
        var record = Directory.CreateDirectory(Path.Combine(folder, ".mono", "registry", "CurrentUser", "software", "albetro", "patch management"));
        File.WriteAllText(Path.Combine(record.FullName, "values.xml"),
            $"<values><value name=\"TrayAgentProcessId\" type=\"string\">{Environment.ProcessId}</value></values>");
        var info = new ProcessStartInfo("xvfb-run", ["-a", "mono", Path.Combine(TrayDir, "Patch.Management.ClientSystemTray.exe")]);
        info.Environment["TMPDIR"] = info.Environment["HOME"] = folder;
        using var tray = Process.Start(info)!;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var first = await seen.Reader.ReadAsync(timeout.Token);
            var second = await seen.Reader.ReadAsync(timeout.Token);
            Assert.Equal(("GET_STATUS", "GET_STATUS"), (first.Request, second.Request));
            var status = JsonSerializer.Deserialize<ClientStatusResponse>(second.Answer, JsonOptions.Default)!;
            Assert.Equal((true, true, client.Server.Address), (status.ServiceRunning, status.Connected, status.ServerAddress));
        }
        finally
        {
            tray.Kill(entireProcessTree: true);
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task TrayShowsTheOperatorsRestartUntilANewerDocumentCancelsIt()
    {
        // The restarts other tests in this host ran count against the host's daily cap: this host allows more.
        client.Registry.SetDword(RegistryWuLocalFloor.Key + @"\MaxRebootsPer24h", 10);
        var uid = "tray-" + Guid.NewGuid().ToString("N")[..8];
        Operator(DateTimeOffset.UtcNow, new { action_uid = uid, hostname = WuHostname.Normalize(Dns.GetHostName()), mode = "graceful",
            timer_minutes = 15, max_postpones = 2, max_postpone_minutes = 60, host_class = "office",
            not_after_utc = DateTimeOffset.UtcNow.AddHours(1) });
        await client.RunJob(ClientTimings.WuRebootJob);

        var model = await Refresh();
        Assert.Equal((TrayBadge.Attention, "Connected to the PM server"), (model.Badge, model.ConnectionText));
        Assert.StartsWith("Restart by ", model.MenuReboot);
        Assert.Equal([15, 30, 60], model.Reboot.PostponeSteps);

        // A newer document without the request cancels it.
        Operator(DateTimeOffset.UtcNow.AddSeconds(1));
        await client.RunJob(ClientTimings.WuRebootJob);
        Assert.False((await Refresh()).Reboot.Visible);
    }

    [Fact]
    public void ElevatedSaveWritesTheServerAddressOrRefusesAMalformedOne()
    {
        var registry = Directory.CreateTempSubdirectory("pm-tray-registry-").FullName;
        try
        {
            Assert.Equal(0, Save(registry, "10.1.2.3"));
            Assert.Equal(2, Save(registry, "10.1.2.300"));
            Assert.Equal(2, Save(registry));   // no address: the pin stays
            var values = File.ReadAllText(Path.Combine(registry, "LocalMachine", "software", "albetro", "patchmanagement", "config", "values.xml"));
            Assert.Contains("<value name=\"NetworkIp\"\ntype=\"string\">10.1.2.3</value>", values);
        }
        finally
        {
            Directory.Delete(registry, recursive: true);
        }
    }

    // The tray's refresh: the service's status made into what the tray shows.
    private static async Task<TrayFlyoutModel> Refresh()
    {
        var snapshot = await ClientStatusPipeClient.GetStatusAsync();
        return TrayFlyoutView.Build(new TrayInputs { Snapshot = snapshot, Packages = snapshot!.Packages, Now = DateTimeOffset.UtcNow });
    }

    // The operator's restart document as the server relays it.
    private void Operator(DateTimeOffset now, params object[] requests)
    {
        var folder = Directory.CreateDirectory(Path.Combine(client.Folder, "json", "wu")).FullName;
        File.WriteAllText(Path.Combine(folder, "pm-reboot.json"), JsonSerializer.Serialize(new
        {
            seq = now.UtcTicks, expires_at = now.AddHours(1), remote_reboot_enabled = true, requests
        }));
    }

    // The elevated copy the tray starts when its own write is refused; Mono keeps HKLM in MONO_REGISTRY_PATH.
    private static int Save(string registry, params string[] address)
    {
        var info = new ProcessStartInfo("mono", [Path.Combine(TrayDir, "Patch.Management.ClientSystemTray.exe"), "--save-server-address", .. address]);
        info.Environment["MONO_REGISTRY_PATH"] = info.Environment["HOME"] = registry;
        using var save = Process.Start(info)!;
        save.WaitForExit();
        return save.ExitCode;
    }

    private static async Task Relay(Socket tray, ChannelWriter<(string, string)> seen)
    {
        using var trayStream = new NetworkStream(tray, ownsSocket: true);
        using var service = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        await service.ConnectAsync(new UnixDomainSocketEndPoint(PipeSocket(Path.GetTempPath())));
        using var serviceStream = new NetworkStream(service);
        var request = new List<byte>();
        for (var b = trayStream.ReadByte(); b >= 0; b = trayStream.ReadByte())
        {
            request.Add((byte)b);
            if (b == '\n') break;
        }
        await serviceStream.WriteAsync(request.ToArray());
        var answer = new MemoryStream();
        await serviceStream.CopyToAsync(answer);
        await trayStream.WriteAsync(answer.ToArray());
        seen.TryWrite((Encoding.UTF8.GetString(request.ToArray()).TrimEnd('\n'), Encoding.UTF8.GetString(answer.ToArray())));
    }
}
