using Guardian.Server.Service;
using Guardian.Server.Service.Database;
using Guardian.Servers.Stubs;
using Guardian.Stubs;
using Guardian.Tests.EfCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Guardian.Tests.Server;

/// <summary>
/// The real server host, built by Program.BuildHost, against a database that does not exist yet. It
/// listens on a loopback address of its own (TCP 8016, the port the client service names, and UDP
/// 8015) and on an admin socket of its own; it is waited for until its database is ready.
/// </summary>
public sealed class ServerHost : IAsyncLifetime
{
    public string Address { get; } = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
    public string AdminPipe { get; } = "guardian-admin-" + Guid.NewGuid().ToString("N")[..8];
    public string ConnectionString { get; }
    public WebApplication App { get; private set; }
    public IServiceProvider Services => App.Services;
    /// <summary>The update mirror the host is pointed at, serving its folder "mirror".</summary>
    public UpdateMirrorStandIn Mirror { get; }

    private readonly string _database = "guardian_host_" + Guid.NewGuid().ToString("N")[..12];
    private readonly string _storeFolder = Path.Combine(Path.GetTempPath(), "guardian-host-" + Guid.NewGuid().ToString("N")[..8]);

    public ServerHost()
    {
        ConnectionString = new NpgsqlConnectionStringBuilder(PostgresDatabase.Server) { Database = _database }.ToString();
        Mirror = new UpdateMirrorStandIn(Path.Combine(_storeFolder, "mirror"));
    }

    /// <summary>
    /// The host, its update mirror setting pointed at <paramref name="mirrorUrl"/> on loopback (by
    /// default a port nobody answers), its portal setting at a port nobody answers and its discovery
    /// probe at its own address, so nothing reaches the addresses the code names.
    /// </summary>
    public static WebApplication Build(string address, string adminPipe, string connectionString, string storeFolder,
        string mirrorUrl = "http://127.0.0.1:9")
    {
        var config = new FileConfigStore(Path.Combine(storeFolder, "config.json"));
        config.Set("EsetUpdatesBaseUrl", mirrorUrl);
        if (!config.Exists("ApiBaseUrl")) config.Set("ApiBaseUrl", "http://127.0.0.1:9");
        return Program.BuildHost([
            "--Db:ConnectionString=" + connectionString,
            "--Server:Address=" + address,
            "--Server:DiscoveryProbeAddress=" + address,
            "--Server:AdminPipe=" + adminPipe,
            "--Server:StoreFolder=" + storeFolder,
        ]);
    }

    public async Task InitializeAsync()
    {
        App = Build(Address, AdminPipe, ConnectionString, _storeFolder, Mirror.Url);
        await App.StartAsync();
        await App.Services.GetRequiredService<DbReadyState>().WaitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token);
    }

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        Mirror.Dispose();
        NpgsqlConnection.ClearAllPools();
        PostgresDatabase.Execute($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)");
        Directory.Delete(_storeFolder, recursive: true);
    }
}

[CollectionDefinition(Name)]
public sealed class ServerCollection : ICollectionFixture<ServerHost>
{
    public const string Name = "server";
}
