using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Backup;

namespace Patch.Management.Server.Backup.Admin;

/// <summary>How the host makes the admin pipe's instances and tells who is on the other end.</summary>
public interface IBackupAdminPipeHost
{
    NamedPipeServerStream Create(string name, bool first);

    /// <summary>The caller's account (SID, name) as the audit records it.</summary>
    (string? Sid, string? Name) Caller(NamedPipeServerStream pipe);
}

/// <summary>
/// Serves the backup console over the admin pipe (by default <c>Albetro.PatchManagement.ServerAdmin</c>):
/// each connection carries one request of at most 16 KiB and gets one answer of at most 1 MiB, then the
/// server closes it. On Windows a request is one pipe message; where pipes are byte streams (Unix sockets)
/// it is one JSON object, read until it is whole.
/// </summary>
public sealed class BackupAdminPipeServer : BackgroundService
{
    public const string DefaultPipeName = "Albetro.PatchManagement.ServerAdmin";
    internal const int MaxRequest = 16384;
    internal const int MaxAnswer = 1048576;
    private const int ListenerCount = 2;
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SquattedRetryDelay = TimeSpan.FromSeconds(30);

    private readonly string _name;
    private readonly IBackupAdminPipeHost _host;
    private readonly BackupAdminDispatcher _dispatcher;
    private readonly ILogger<BackupAdminPipeServer> _logger;
    private readonly BackupAdminPipeInstances<NamedPipeServerStream> _instances;

    public BackupAdminPipeServer(string name, IBackupAdminPipeHost host, BackupAdminDispatcher dispatcher,
        ILogger<BackupAdminPipeServer> logger)
    {
        _name = name;
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _instances = new BackupAdminPipeInstances<NamedPipeServerStream>(first => _host.Create(_name, first));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await Task.Yield();
        _logger.LogInformation("Backup admin pipe {Pipe} listening", _name);
        await Task.WhenAll(Enumerable.Range(0, ListenerCount).Select(_ => ListenAsync(stoppingToken)));
    }

    private async Task ListenAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = _instances.TryCreate();
            if (pipe is null)
            {
                _logger.LogError("The admin pipe {Pipe} cannot be created: the name is held by another process", _name);
                try { await Task.Delay(SquattedRetryDelay, stoppingToken); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
                await ServeAsync(pipe, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or JsonException)
            {
                _logger.LogWarning("Backup admin pipe request not served: {Message}", e.Message);
            }
            finally
            {
                _instances.Release(pipe);
            }
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(ReadTimeout);
        var request = await ReadRequestAsync(pipe, timeout.Token);
        var (sid, name) = _host.Caller(pipe);
        BackupAdminResponse answer;
        try
        {
            answer = request is null
                ? new BackupAdminResponse { Code = "invalid_request" }
                : await _dispatcher.HandleAsync(request, sid, name, stoppingToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // One failed request (the database away, say) is answered; the pipe serves on.
            _logger.LogError(e, "Backup admin request {Op} failed", request!.Op);
            answer = new BackupAdminResponse { Code = "failed" };
        }
        var bytes = BackupJson.Serialize(answer);
        if (bytes.Length > MaxAnswer)
            bytes = BackupJson.Serialize(new BackupAdminResponse { Code = "answer_too_large" });
        await pipe.WriteAsync(bytes, timeout.Token);
        await pipe.FlushAsync(timeout.Token);
        // On Windows an instance that closes drops what the console has not read yet.
        if (OperatingSystem.IsWindows())
            pipe.WaitForPipeDrain();
    }

    /// <summary>The request, or null when it is over 16 KiB or not a request.</summary>
    private static async Task<BackupAdminRequest?> ReadRequestAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        var buffer = new byte[MaxRequest + 1];
        var length = 0;
        while (true)
        {
            var got = await pipe.ReadAsync(buffer.AsMemory(length), ct);
            length += got;
            if (got == 0 || length > MaxRequest)
                return null;
            if (OperatingSystem.IsWindows() ? pipe.IsMessageComplete : IsWholeJson(buffer.AsSpan(0, length)))
                break;
        }
        try
        {
            return BackupJson.Deserialize<BackupAdminRequest>(buffer.AsSpan(0, length).ToArray());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>True once <paramref name="data"/> holds one whole JSON value; malformed JSON counts as whole
    /// (it is refused as it is, not waited on).</summary>
    private static bool IsWholeJson(ReadOnlySpan<byte> data)
    {
        var reader = new Utf8JsonReader(data, isFinalBlock: false, state: default);
        try
        {
            return reader.Read() && reader.TrySkip();
        }
        catch (JsonException)
        {
            return true;
        }
    }
}

/// <summary>The admin pipe on Windows: message mode, SYSTEM and Administrators only, the caller's token identified.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsAdminPipeHost : IBackupAdminPipeHost
{
    public NamedPipeServerStream Create(string name, bool first)
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 4, PipeTransmissionMode.Message,
            PipeOptions.Asynchronous | (first ? PipeOptions.FirstPipeInstance : PipeOptions.None),
            BackupAdminPipeServer.MaxRequest, BackupAdminPipeServer.MaxAnswer, security);
    }

    public (string? Sid, string? Name) Caller(NamedPipeServerStream pipe)
    {
        (string? Sid, string? Name) who = (null, null);
        pipe.RunAsClient(() =>
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            who = (identity.User?.Value, identity.Name);
        });
        return who;
    }
}
