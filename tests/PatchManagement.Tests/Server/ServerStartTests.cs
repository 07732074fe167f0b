using System.Net;
using Npgsql;
using Patch.Management.Server.Database;
using Microsoft.Extensions.DependencyInjection;

namespace PatchManagement.Tests.Server;

[Collection(PmServerCollection.Name)]
public sealed class ServerStartTests(PmServerHost host)
{
    [Fact]
    public void StartCreatesTheDatabaseAndMigratesTheMainAndWuSchemas()
    {
        Assert.Contains("20261002070838_WuContentMirror", host.Query<string>("SELECT \"MigrationId\" FROM \"__EFMigrationsHistory_Wu\""));
        Assert.Contains("20261213171817_PmInit", host.Query<string>("SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\""));
    }

    [Fact]
    public async Task UntilTheDatabaseIsReadyEveryRouteAnswers503()
    {
        // A login the server refuses: the bootstrap keeps failing, the LAN API keeps waiting.
        var refused = new NpgsqlConnectionStringBuilder(host.ConnectionString) { Password = "not-the-password" }.ToString();
        var folder = Path.Combine(Path.GetTempPath(), "pm-host-" + Guid.NewGuid().ToString("N")[..8]);
        var address = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(0, 255)}.{Random.Shared.Next(2, 255)}";
        await using var app = PmServerHost.Build(address, folder, refused);
        await app.StartAsync();
        try
        {
            using var http = new HttpClient();
            using var answer = await http.GetAsync($"http://{address}:8816/configuration/getpackages?isClientOs=True&bitVersion=x64&clientName=pc");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, answer.StatusCode);
            Assert.Equal(TimeSpan.FromSeconds(5), answer.Headers.RetryAfter?.Delta);
            Assert.False(app.Services.GetRequiredService<DbReadyState>().IsReady);
        }
        finally
        {
            await app.StopAsync();
            Directory.Delete(folder, recursive: true);
        }
    }
}
