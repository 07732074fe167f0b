using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Patch.Management.Client.Backup.Engine;
using Patch.Management.Core.Auth;
using Patch.Management.Server.Backup;
using PatchManagement.Tests.BackupServer;

namespace PatchManagement.Tests.BackupClient;

/// <summary>
/// The real PM client host (011 Program.BuildHost), its files in a folder of its own, pinned to the test
/// server, holding the site's LAN key; one person (uid 1001) whose home holds the known folders the
/// server's policy backs up.
/// </summary>
public sealed class BackupClientHost : IDisposable
{
    public const string Sid = "S-1-22-1-1001";

    public BackupClientHost(BackupServerHost server)
    {
        foreach (var known in new[] { "Documents", "Desktop", "Pictures" })
            Directory.CreateDirectory(Path.Combine(Folder, "home", known));
        var accounts = Path.Combine(Folder, "passwd");
        File.WriteAllText(accounts, $"mate:x:1001:1001::{Path.Combine(Folder, "home")}:/bin/sh\n");
        File.WriteAllText(Path.Combine(Folder, "registry.json"),
            $$$"""{"SOFTWARE\\Albetro\\PatchManagement\\Config": {"NetworkIp": "{{{server.Host.Address}}}"}}""");
        Host = Patch.Management.Client.Program.BuildHost(["--Client:InstallFolder=" + Folder, "--Backup:Accounts=" + accounts]);
        Get<ILanKeyStore>().Save(new LanKeySet(1, "enforce", "site-1", [server.Lan]));
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "pm-client-" + Guid.NewGuid().ToString("N")[..8]);
    public string Documents => Path.Combine(Folder, "home", "Documents");
    public IHost Host { get; }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>The device's id, as its store keeps it once it has enrolled.</summary>
    public Guid DeviceId
    {
        get
        {
            Get<BackupDeviceStore>().Load(out var identity);
            return Guid.Parse(identity!.DeviceId!);
        }
    }

    /// <summary>Enrolls with the server over the LAN, has the administrator approve it, and probes again: active and idle.</summary>
    public async Task EnrollAsync(BackupServerHost server)
    {
        var enrollment = Get<BackupEnrollment>();
        await enrollment.ProbeAsync(server.Host.Address, CancellationToken.None);
        Assert.Equal((BackupActivationState.Active, "pending"), (Get<BackupActivation>().State, enrollment.State));
        Assert.Equal(BackupAdminActions.Accepted, await server.Get<BackupAdminActions>().ApproveAsync(DeviceId, CancellationToken.None));
        await enrollment.ProbeAsync(server.Host.Address, CancellationToken.None);
    }

    /// <summary>One of the client's own classes, composed from its services, with <paramref name="given"/> in place of theirs.</summary>
    public T Create<T>(params object[] given) => ActivatorUtilities.CreateInstance<T>(Host.Services, given);

    public void Dispose()
    {
        Host.Dispose();
        // The scheduler's log provider is one per process; it must not stay on this host's disposed loggers.
        Quartz.Logging.LogContext.SetCurrentLogProvider(Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}

/// <summary>Apart from the other tests: the client's start sets the registry the kind of Windows is read from, one per process.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class BackupClientCollection
{
    public const string Name = "pm-backup-client";
}
