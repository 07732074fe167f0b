using System.IO;
using System.IO.Pipes;
using Serilog;

namespace Guardian.Client.Service.Startup;

/// <summary>
/// Each value is a separate outcome of checking the migration lock.
/// </summary>
public enum MigrationLockState
{
    Free,
    RemovedStale,
    HeldByOtherInstance,
    Recent
}

/// <summary>
/// Lets one service instance at a time migrate the client databases of an install folder (during
/// an update the outgoing and the incoming service can both be starting). The holder keeps a lock
/// file in the database folder and answers on a named pipe of that folder, so a lock left behind
/// by an instance that died is told apart from one that is held.
/// </summary>
public sealed class MigrationLock : IDisposable
{
    /// <summary>A lock file nobody answers for is removed once it is this old.</summary>
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);

    private static readonly ILogger Logger = Log.ForContext<MigrationLock>();
    private readonly string _path;
    private readonly string _pipeName;
    private NamedPipeServerStream? _pipe;

    public MigrationLock(string databaseFolder)
    {
        _path = Path.Combine(databaseFolder, "migration.lock");
        _pipeName = "Guardian.Client.Migration." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(databaseFolder).ToLowerInvariant())))[..16];
    }

    public MigrationLockState Check(DateTime utcNow)
    {
        if (!File.Exists(_path)) return MigrationLockState.Free;
        if (HolderAnswers()) return MigrationLockState.HeldByOtherInstance;
        if (utcNow - File.GetLastWriteTimeUtc(_path) < StaleAfter) return MigrationLockState.Recent;
        File.Delete(_path);
        return MigrationLockState.RemovedStale;
    }

    /// <summary>Waits until the lock is free (or stale) and takes it.</summary>
    public async Task AcquireAsync(CancellationToken ct)
    {
        while (true)
        {
            MigrationLockState state = Check(DateTime.UtcNow);
            if (state is MigrationLockState.Free or MigrationLockState.RemovedStale)
            {
                if (state == MigrationLockState.RemovedStale) Logger.Warning("Removed a migration lock nobody held: {Path}", _path);
                try
                {
                    using (new FileStream(_path, FileMode.CreateNew, FileAccess.Write)) { }
                    _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    _ = AnswerAsync(_pipe);
                    return;
                }
                catch (IOException)
                {
                    // Another instance took it in the meantime.
                }
            }
            Logger.Information("The client databases are being migrated by another instance ({State}); waiting", state);
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    public void Dispose()
    {
        if (_pipe is null) return;
        _pipe.Dispose();
        _pipe = null;
        File.Delete(_path);
    }

    private bool HolderAnswers()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut);
            client.Connect(500);
            return true;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        try
        {
            while (true)
            {
                await pipe.WaitForConnectionAsync();
                pipe.Disconnect();
            }
        }
        catch (Exception)
        {
            // The lock was released.
        }
    }
}
