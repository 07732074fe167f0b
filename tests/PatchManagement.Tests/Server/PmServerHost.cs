using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Patch.Management.Server;
using Patch.Management.Server.Database;
using Patch.Management.Server.WindowsUpdate;

namespace PatchManagement.Tests.Server;

/// <summary>
/// The real PM server host, built by Program.BuildHost, on a loopback address of its own (TCP 8816 and
/// UDP 8815, the ports the clients name), with a store folder of its own and a database that does not
/// exist yet; it is waited for until the database and the WU schema are ready.
/// </summary>
public class PmServerHost : IAsyncLifetime
{
    /// <summary>The product the host names in discovery and in X-PM-Product.</summary>
    public const string Product = "TESTPRODUCT";

    public string Address { get; } = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
    public string StoreFolder { get; } = Path.Combine(Path.GetTempPath(), "pm-host-" + Guid.NewGuid().ToString("N")[..8]);
    public string Database { get; } = "pm_host_" + Guid.NewGuid().ToString("N")[..12];
    public string ConnectionString { get; }
    public string BaseUrl => $"http://{Address}:8816";
    public WebApplication App { get; private set; } = null!;
    public IServiceProvider Services => App.Services;

    public PmServerHost()
    {
        ConnectionString = new NpgsqlConnectionStringBuilder(PmDatabase.Server) { Database = Database }.ToString();
    }

    /// <summary>The host on <paramref name="address"/>; its cloud setting points at a port nobody answers.</summary>
    public static WebApplication Build(string address, string storeFolder, string connectionString, params string[] more) =>
        Program.BuildHost([
            "--Server:Address=" + address,
            "--Server:StoreFolder=" + storeFolder,
            "--Server:Product=" + Product,
            "--ConnectionStrings:Default=" + connectionString,
            "--PmEndpoints:ApiBase=http://127.0.0.1:9",
            // The admin pipe (a Unix socket in the temp folder) of each host has a name of its own.
            "--Backup:AdminPipe=pm-admin-" + Guid.NewGuid().ToString("N")[..12],
            .. more,
        ]);

    /// <summary>More settings of the host (a derived fixture's).</summary>
    protected virtual string[] Settings => [];

    public async Task InitializeAsync()
    {
        App = Build(Address, StoreFolder, ConnectionString, Settings);
        await App.StartAsync();
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await App.Services.GetRequiredService<DbReadyState>().WaitAsync(wait.Token);
        await App.Services.GetRequiredService<WuDbReadyState>().WaitAsync(wait.Token);
    }

    public HttpClient Client() => new() { BaseAddress = new Uri(BaseUrl) };

    /// <summary>The first column of each row of <paramref name="sql"/> on the host's database.</summary>
    public List<T> Query<T>(string sql) => PmDatabase.Query<T>(ConnectionString, sql);

    public virtual async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        PmDatabase.Execute($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
        Directory.Delete(StoreFolder, recursive: true);
    }
}

[CollectionDefinition(Name)]
public sealed class PmServerCollection : ICollectionFixture<PmServerHost>
{
    public const string Name = "pm-server";
}
