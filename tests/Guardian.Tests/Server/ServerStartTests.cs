using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Guardian.Client.Service.Processors.Services;
using Guardian.Core.Discovery;
using Guardian.Core.Helpers;
using Guardian.Server.Service.Database;
using Guardian.Server.Service.Helpers;
using Guardian.Server.Service.Jobs;
using Guardian.Server.Service.Models.Dashboard;
using Guardian.Tests.EfCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Quartz;
using Quartz.Impl.Matchers;

namespace Guardian.Tests.Server;

[Collection(ServerCollection.Name)]
public sealed class ServerStartTests(ServerHost host)
{
    [Fact]
    public async Task StartsOnAnEmptyDatabaseAndAnswersEveryListener()
    {
        // The bootstrap created the database and each context's schema.
        using (var connection = new NpgsqlConnection(host.ConnectionString))
        {
            connection.Open();
            using var command = new NpgsqlCommand(
                "SELECT count(DISTINCT table_schema) FROM information_schema.tables WHERE table_name = '__EFMigrationsHistory'", connection);
            Assert.Equal(6L, command.ExecuteScalar());
        }

        // UDP discovery, as the client service probes (the listener opens just after the
        // database is ready, so the probe is repeated as a client repeats it).
        using (var udp = new UdpClient(0))
        {
            byte[] probe = Encoding.ASCII.GetBytes("Client data");
            var receive = udp.ReceiveAsync();
            for (int i = 0; i < 20 && !receive.IsCompleted; i++)
            {
                await udp.SendAsync(probe, probe.Length, new IPEndPoint(IPAddress.Parse(host.Address), UdpDiscoveryProtocol.ProbePort));
                await Task.WhenAny(receive, Task.Delay(500));
            }
            var answer = await receive.WaitAsync(TimeSpan.FromSeconds(1));
            Assert.True(UdpDiscoveryProtocol.ResponseMatchesProduct(answer.Buffer, answer.Buffer.Length));
        }

        // The console's route over the admin pipe, reached the way the console connects.
        using (var console = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var pipe = new NamedPipeClientStream(".", host.AdminPipe, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
                await pipe.ConnectAsync(ct);
                return pipe;
            }
        }) { BaseAddress = new Uri("http://guardian-admin/") })
        {
            string version = await console.GetStringAsync("StartupGui/GetVersion");
            Assert.StartsWith(typeof(Guardian.Server.Service.Program).Assembly.GetName().Version!.ToString(3), version);

            // The console's check for a second server lists who answers the discovery probe: this
            // server and another one's discovery answer, the probe pointed at it.
            string other = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
            using var stop = new CancellationTokenSource();
            _ = new UdpDiscoveryResponder(new IPEndPoint(IPAddress.Parse(other), UdpDiscoveryProtocol.ProbePort)).RunAsync(stop.Token);
            host.Services.GetRequiredService<IConfiguration>()["Server:DiscoveryProbeAddress"] = other;
            var servers = JsonSerializer.Deserialize<List<ServerDetails>>(await console.GetStringAsync("StartupGui/GetMultipleServerInstalledDetails"), JsonDefaults.CaseInsensitive);
            host.Services.GetRequiredService<IConfiguration>()["Server:DiscoveryProbeAddress"] = host.Address;
            Assert.Equal(new[] { host.Address, other }.Order(), servers.Select(s => s.IpAddress).Order());
        }

        // A client route over TCP 8016, through the client service's own HTTP client; the console
        // route is not served there.
        string settings = await new HttpServerApiClient().GetSettingsForClientAsync(host.Address, "START-" + Guid.NewGuid().ToString("N")[..6]);
        Assert.Contains("clientSettings", settings);
        using var tcp = new HttpClient();
        Assert.Equal(HttpStatusCode.NotFound, (await tcp.GetAsync($"http://{host.Address}:8016/StartupGui/GetVersion")).StatusCode);

        // The scheduler runs, with one job per registered task.
        IScheduler scheduler = await host.Services.GetRequiredService<ISchedulerFactory>().GetScheduler();
        Assert.True(scheduler.IsStarted);
        var scheduled = (await scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(TaskTriggerKeys.Group))).Select(k => k.Name).Order();
        Assert.Equal(host.Services.GetServices<ServerTask>().Select(t => t.Task.ToString()).Order(), scheduled);
    }

    [Fact]
    public async Task AnswersServiceUnavailableUntilTheDatabaseIsReady()
    {
        string address = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
        string unreachable = new NpgsqlConnectionStringBuilder(host.ConnectionString) { Password = "not-the-password" }.ToString();
        string folder = Path.Combine(Path.GetTempPath(), "guardian-host-" + Guid.NewGuid().ToString("N")[..8]);
        await using var app = ServerHost.Build(address, "guardian-admin-" + Guid.NewGuid().ToString("N")[..8], unreachable, folder);
        await app.StartAsync();
        try
        {
            using var tcp = new HttpClient();
            var response = await tcp.GetAsync($"http://{address}:8016/Settings/ForClient");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
            Assert.NotNull(response.Headers.RetryAfter);
        }
        finally
        {
            await app.StopAsync();
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public async Task BootstrapRecreatesAContextsMissingTablesAndKeepsTheOthersHistory()
    {
        using var db = new PostgresDatabase();
        Execute(db.ConnectionString, "DROP TABLE awareness.\"AwarenessData\", awareness.\"AwarenessExams\", awareness.\"AwarenessState\"");
        string folder = Path.Combine(Path.GetTempPath(), "guardian-host-" + Guid.NewGuid().ToString("N")[..8]);
        string address = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
        await using var app = ServerHost.Build(address, "guardian-admin-" + Guid.NewGuid().ToString("N")[..8], db.ConnectionString, folder);
        await app.StartAsync();
        try
        {
            await app.Services.GetRequiredService<DbReadyState>().WaitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
            Assert.Equal(3L, Execute(db.ConnectionString, "SELECT count(*) FROM information_schema.tables WHERE table_schema = 'awareness' AND table_name <> '__EFMigrationsHistory'"));
            Assert.True((long)Execute(db.ConnectionString, "SELECT count(*) FROM \"serverLog\".\"__EFMigrationsHistory\"") > 0);
        }
        finally
        {
            await app.StopAsync();
            Directory.Delete(folder, recursive: true);
        }
    }

    private static object Execute(string connectionString, string sql)
    {
        using var connection = new NpgsqlConnection(connectionString);
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        return command.ExecuteScalar();
    }
}
