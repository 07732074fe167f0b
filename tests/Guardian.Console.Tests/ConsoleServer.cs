using System.Runtime.CompilerServices;
using Guardian.Clients.GuardianServerService;
using Guardian.Server.Service.Database;
using Guardian.Tests.EfCore;
using Guardian.Tests.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Guardian.ConsoleApi.Tests;

/// <summary>
/// The real server host (Program.BuildHost) on a database of its own, reached by the console's own
/// ServerServiceClient. The client names the pipe guardian-admin, which .NET maps to
/// TMPDIR/CoreFxPipe_guardian-admin: this process gets a TMPDIR of its own, where that name is a
/// link to the socket of the host under test.
/// </summary>
public sealed class ConsoleServer : IAsyncLifetime
{
    public static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "guardian-console-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>Before any pipe is opened: the pipe folder of this process.</summary>
    [ModuleInitializer]
    internal static void UseOwnPipeFolder()
    {
        Directory.CreateDirectory(TempFolder);
        Environment.SetEnvironmentVariable("TMPDIR", TempFolder);
    }

    public string Address { get; } = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
    public string StoreFolder { get; } = Path.Combine(TempFolder, "store-" + Guid.NewGuid().ToString("N")[..8]);
    public string EndpointProductFolder => Path.Combine(StoreFolder, "endpoint-product");
    public WebApplication App { get; private set; }
    public IServiceProvider Services => App.Services;
    public ServerServiceClient Client { get; } = new();
    public string Database { get; } = "guardian_console_" + Guid.NewGuid().ToString("N")[..12];

    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>Points the console's pipe name at the host listening on <paramref name="pipe"/>.</summary>
    public static void LinkConsolePipeTo(string pipe)
    {
        string link = Path.Combine(TempFolder, "CoreFxPipe_guardian-admin");
        File.Delete(link);
        File.CreateSymbolicLink(link, Path.Combine(TempFolder, "CoreFxPipe_" + pipe));
    }

    private readonly string _pipe = "guardian-admin-" + Guid.NewGuid().ToString("N")[..8];

    public async Task InitializeAsync()
    {
        // The endpoint product on this server, as its RMM tool answers.
        Directory.CreateDirectory(EndpointProductFolder);
        Rmm("application-info", """{"id":1,"result":{"version":"11.1","modules":[{"id":"SCANNER32","version":"31000 (20261201)","date":"2026-12-01"}]}}""");
        Rmm("protection-status", """{"id":1,"result":{"status":"warning","description":"Real-time file system protection is paused","statuses":[{"id":"rtp","status":"warning","description":"Paused by the user"}]}}""");
        Rmm("activation-status", """{"id":1,"result":{"status":"activated"}}""");
        Rmm("license-info", """{"id":1,"result":{"type":"business","expiration_date":"2027-06-30","expiration_state":"ok"}}""");
        App = ServerHost.Build(Address, _pipe, new NpgsqlConnectionStringBuilder(PostgresDatabase.Server) { Database = Database }.ToString(), StoreFolder);
        await App.StartAsync();
        await App.Services.GetRequiredService<DbReadyState>().WaitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(90)).Token);
        RestoreLink();
    }

    public void RestoreLink() => LinkConsolePipeTo(_pipe);

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
        NpgsqlConnection.ClearAllPools();
        PostgresDatabase.Execute($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)");
        Directory.Delete(TempFolder, recursive: true);
    }

    /// <summary>Writes the endpoint product stand-in's answer to one RMM call.</summary>
    public void Rmm(string call, string json) => File.WriteAllText(Path.Combine(EndpointProductFolder, call + ".json"), json);
}

[CollectionDefinition(Name)]
public sealed class ConsoleCollection : ICollectionFixture<ConsoleServer>
{
    public const string Name = "console";
}
