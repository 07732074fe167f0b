using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Channels;

namespace Guardian.Tray.Tests;

/// <summary>
/// Starts the built tray under Mono from a temp copy of its build output, since its pin files
/// live beside the exe.
/// </summary>
public sealed class TrayTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("guardian-tray-").FullName;

    public TrayTests()
    {
        var built = typeof(TrayTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(a => a.Key == "TrayDir").Value!;
        foreach (var file in Directory.GetFiles(built))
            File.Copy(file, Path.Combine(_dir, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Pin(string name) => File.ReadAllText(Path.Combine(_dir, name));

    private Process Start(string fileName, params string[] args)
    {
        var info = new ProcessStartInfo(fileName) { WorkingDirectory = _dir, RedirectStandardOutput = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // Mono keeps the tray's HKCU registry under $HOME.
        info.Environment["HOME"] = _dir;
        return Process.Start(info)!;
    }

    private int SaveServerIp(string address)
    {
        using var child = Start("mono", "Guardian.ClientSystemTray.exe", "--save-server-ip", address);
        child.WaitForExit();
        return child.ExitCode;
    }

    [Fact]
    public void SaveServerIp_writes_both_pin_files_and_refuses_a_malformed_or_unwritable_one()
    {
        Assert.Equal(0, SaveServerIp("10.1.2.3"));
        Assert.Equal("10.1.2.3", Pin("serverIp.txt"));
        Assert.Equal("10.1.2.3", Pin("networkIp.txt"));

        Assert.Equal(2, SaveServerIp("10.1.2.256"));
        Assert.Equal("10.1.2.3", Pin("serverIp.txt"));

        File.Delete(Path.Combine(_dir, "serverIp.txt"));
        Directory.CreateDirectory(Path.Combine(_dir, "serverIp.txt"));
        Assert.Equal(3, SaveServerIp("10.1.2.4"));
        Assert.Equal("10.1.2.3", Pin("networkIp.txt"));
    }

    [Fact]
    public async Task Tray_shows_connected_while_the_pinned_server_answers_and_the_client_service_runs()
    {
        // networkIp.txt is the fallback when serverIp.txt is empty.
        File.WriteAllText(Path.Combine(_dir, "serverIp.txt"), " ");
        File.WriteAllText(Path.Combine(_dir, "networkIp.txt"), "127.0.0.2");
        var server = new TcpListener(IPAddress.Parse("127.0.0.2"), 8016);
        server.Start();
        // The client service's process, as the service-manager stand-in looks for it.
        var service = Path.Combine(_dir, "Guardian.Client.Service");
        File.CreateSymbolicLink(service, "/bin/sleep");

        var lines = Channel.CreateUnbounded<string>();
        using var tray = Start("xvfb-run", "-a", "mono", "Guardian.ClientSystemTray.exe");
        tray.OutputDataReceived += (_, e) => { if (e.Data != null) lines.Writer.TryWrite(e.Data); };
        tray.BeginOutputReadLine();
        Process? running = null;
        try
        {
            await NextStatus(lines, "No connection...");
            running = Start(service, "60");
            await NextStatus(lines, "Connected...");
            server.Stop();
            await NextStatus(lines, "No connection...");
        }
        finally
        {
            tray.Kill(entireProcessTree: true);
            running?.Kill();
            running?.Dispose();
            server.Stop();
        }
    }

    // Skips earlier probes' lines until the tray prints the expected status (it probes every 5 s).
    private static async Task NextStatus(Channel<string> lines, string expected)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        while (await lines.Reader.ReadAsync(timeout.Token) != expected) { }
    }
}
