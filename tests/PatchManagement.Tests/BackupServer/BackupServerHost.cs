using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Server.Backup;
using PatchManagement.Tests.Server;

namespace PatchManagement.Tests.BackupServer;

/// <summary>The real PM server host with the backup module switched on (its settings file, as the admin
/// console would store it) and a site LAN key in its auth folder.</summary>
public sealed class BackupServerHost : IAsyncLifetime
{
    public PmServerHost Host { get; } = new();
    public LanKey Lan { get; } = new("site-k1", RandomNumberGenerator.GetBytes(32), null, null);

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>The PM client's own backup client (011), signing with the site's LAN keys.</summary>
    public BackupServerClient DeviceClient() => new(
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        new ServerEndpoint(), Get<ILanKeyStore>(), TimeProvider.System, NullLogger<BackupServerClient>.Instance);

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Host.StoreFolder);
        File.WriteAllText(Path.Combine(Host.StoreFolder, "backup-config.json"), """{"BackupEnabled":1,"Backup\\AllowUserReplace":1}""");
        await Host.InitializeAsync();
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await Get<BackupDbReadyState>().WaitAsync(wait.Token);
        Get<ILanKeyStore>().Save(new LanKeySet(1, "enforce", "site-1", [Lan]));
    }

    public Task DisposeAsync() => Host.DisposeAsync();
}
