using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Patch.Management.Client.Backup;
using Patch.Management.Client.Processors;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Client.WindowsUpdate;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Helpers.Endpoint;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models;

namespace Patch.Management.Client.Pipes;

/// <summary>
/// Serves the client tray over a named pipe. Each connection carries one request line and gets one answer:
/// <code>
/// > GET_STATUS
/// &lt; { "ServiceRunning":true, "Connected":true, "ServerAddress":"...", "Contact":"answered",
///      "ContactAtUtc":"...", "Version":"...", "Timestamp":"...", "Packages":[...], "Wu":{ ... },
///      "Backup":{ ... }, "Reboot":{ ... } }
///
/// > WU_CMD {...}       (handled by the Windows Update tray commands)
/// > REBOOT_CMD {...}   (handled by the reboot request tracker)
/// > BK {...}           (handled by the backup tray commands)
/// </code>
/// <para>
/// Every request is capped at 256 bytes and every answer is JSON the tray parses before it shows a balloon.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ClientStatusPipeService : BackgroundService
{
    // A single pre-created instance cannot be recreated without a window in which callers get
    // ERROR_PIPE_BUSY. Several concurrent instances mean at least one is always available to
    // accept the next connection.
    private const int ListenerCount = 4;
    /// <summary>
    /// Allows up to eight instances, which leaves headroom above the four listeners while a served
    /// connection is still open and its listener has already created a fresh instance.
    /// </summary>
    private const int MaxInstances  = 8;

    private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan BusyRetryDelay = TimeSpan.FromMilliseconds(250);
    // The first instance could not be created — the name is likely held by another process.
    // Sleep well away from the write timeout so a retry storm cannot starve real listeners.
    private static readonly TimeSpan SquattedRetryDelay = TimeSpan.FromSeconds(30);

    private readonly ILogger<ClientStatusPipeService> _logger;
    private readonly IOptions<AppSettings> _appSettings;
    private readonly IServerEndpointStore _endpointStore;
    private readonly IPackageActivityStore _activities;
    private readonly IWuTrayCommands _wu;
    private readonly IPipeCallerIdentity _callers;
    private readonly IBackupTrayCommands _backup;
    private readonly ServerContact? _contact;
    // Nullable because a host may not wire it; the pipe never depends on it to answer a probe.
    private readonly WuRebootRequests? _reboot;

    public ClientStatusPipeService(
        ILogger<ClientStatusPipeService> logger,
        IOptions<AppSettings> appSettings,
        IServerEndpointStore endpointStore,
        IPackageActivityStore activities,
        IWuTrayCommands wu,
        IPipeCallerIdentity callers,
        IBackupTrayCommands? backup = null,
        ServerContact? contact = null,
        WuRebootRequests? reboot = null)
    {
        _reboot = reboot;
        _contact = contact;
        _logger = logger;
        _appSettings = appSettings;
        _endpointStore = endpointStore;
        _activities = activities;
        _wu = wu;
        _callers = callers;
        // A missing backup handler is replaced with an off handler, so backup calls never need a
        // null check.
        _backup = backup ?? new BackupTrayCommandsOff();
    }

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Null means the host stopped while the name was held elsewhere, so no listener ever
        // starts.
        var first = await CreateFirstInstanceAsync(stoppingToken);
        if (first is null)
        {
            return;
        }

        _logger.LogInformation("ClientStatusPipeService listening on \\\\.\\pipe\\{Pipe}",
            "Albetro.PatchManagement.ClientTray");

        var listeners = new Task[ListenerCount];
        listeners[0] = ListenAsync(first, stoppingToken);
        for (var i = 1; i < ListenerCount; i++)
        {
            listeners[i] = ListenAsync(null, stoppingToken);
        }
        // Each listener only ends on cancellation, so this completes when the host stops.
        await Task.WhenAll(listeners);
    }

    private async Task<NamedPipeServerStream?> CreateFirstInstanceAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                return CreatePipeServer(firstInstance: true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Another process still holds our pipe. Keep retrying so we claim the pipe again
                // the moment it is released.
                _logger.LogError(ex, "Pipe {Pipe} is already in use by another process ({Message}); the tray will not trust it. Retrying in {Delay}.",
                    "Albetro.PatchManagement.ClientTray", ex.Message, SquattedRetryDelay);
                try
                {
                    await Task.Delay(SquattedRetryDelay, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the back-off ends the attempt without throwing into the
                    // host.
                    return null;
                }
            }
        }
        return null;
    }

    private async Task ListenAsync(NamedPipeServerStream? server, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A listener that starts with null creates a non-first instance. That only
                // succeeds once the first instance exists, which is why ExecuteAsync creates the
                // first one before it starts any listener.
                server ??= CreatePipeServer(firstInstance: false);
                await server.WaitForConnectionAsync(stoppingToken);

                var connected = server;
                server = null;
                // The connection is served on its own task so this listener can return at once to
                // waiting. The instance is handed over and the local variable is cleared first, so
                // the catch and the final dispose never touch a stream that ServeAsync now owns.
                _ = Task.Run(() => ServeAsync(connected, stoppingToken), CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // A broken instance must not tear down its sibling listeners.
                server?.Dispose();
                server = null;
                // Logged at debug because a busy or broken instance is expected to recover on the
                // next pass.
                _logger.LogDebug("Pipe listener: {Message}; retrying", ex.Message);
                try { await Task.Delay(BusyRetryDelay, stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        server?.Dispose();
    }

    private async Task ServeAsync(NamedPipeServerStream server, CancellationToken stoppingToken)
    {
        using (server)
        {
            try
            {
                // Bounded read: a request that does not arrive promptly represents a caller that is gone.
                var request = await PipeRequestReader.ReadLineAsync(
                    server,
                    maxLength: 256,
                    timeout: PipeRequestReader.ReadTimeout,
                    cancellationToken: stoppingToken);

                // Every value the tray renders is serialized from a typed response DTO rather than
                // spliced into a string literal, so no string from the client (or from the OS) can
                // break the envelope the tray parses before it shows a balloon.
                byte[] payload;
                if (string.Equals(request, "GET_STATUS", StringComparison.Ordinal))
                {
                    // Status answers even an untrusted caller. Only the Backup part sees the
                    // identity, and a refused identity reaches it as null.
                    var who = _callers.Identify(server);
                    // Never pass a caller this service decided not to trust into the Backup DTO.
                    var snapshot = BuildSnapshot(who.Refusal is null ? who : null);
                    payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot, JsonOptions.Default));
                }
                else if (WuPipeCommands.IsWuRequest(request))
                {
                    var answer = await WuAsync(server, request, stoppingToken);
                    payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, JsonOptions.Default));
                }
                else if (RebootPipeCommands.IsRebootRequest(request))
                {
                    var answer = await RebootAsync(server, request, stoppingToken);
                    payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, JsonOptions.Default));
                }
                else if (BackupTrayContract.IsBackupRequest(request))
                {
                    payload = BackupPayload(await BackupAsync(server, request, stoppingToken));
                }
                else
                {
                    // Any line that matches no known command, including an empty line or one cut
                    // off at the cap, gets no reply and is dropped when the stream is disposed.
                    _logger.LogDebug("Pipe received no valid request within {Timeout} / {Max} bytes",
                        PipeRequestReader.ReadTimeout, 256);
                    return;
                }

                using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                writeCts.CancelAfter(WriteTimeout);

                // Both the write and the flush share the same two-second token, so a caller that
                // never reads is cut off rather than holding this connection open.
                await server.WriteAsync(payload, writeCts.Token);
                await server.FlushAsync(writeCts.Token);

                // Distinguish "buffered" from "delivered": WriteAsync/FlushAsync return as soon as the
                // bytes are accepted into the pipe buffer, not when the caller has read them. Drain
                // runs off-thread and is awaited only up to the write timeout. A Unix socket (off
                // Windows) has no drain to wait for.
                var drain = OperatingSystem.IsWindows() ? Task.Run(server.WaitForPipeDrain) : Task.CompletedTask;
                // A pending drain on a disconnected pipe can fault later and would otherwise surface as an
                // unobserved task exception in the app host. Observe it here.
                _ = drain.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                // A drain that outlasts the write timeout throws TimeoutException, which
                // disconnects the caller instead of waiting for it.
                await drain.WaitAsync(WriteTimeout, stoppingToken);

                _logger.LogDebug("Pipe responded to a {Kind} request",
                    WuPipeCommands.IsWuRequest(request)     ? "WU"
                    : RebootPipeCommands.IsRebootRequest(request) ? "REBOOT"
                    : BackupTrayContract.IsBackupRequest(request)  ? "BK"
                    : "GET_STATUS");
            }
            catch (OperationCanceledException)
            {
                // Host stopping — nothing useful to write.
            }
            catch (TimeoutException)
            {
                _logger.LogDebug("Pipe caller did not read the reply within {Timeout}; disconnecting", WriteTimeout);
                // Disconnect can fail on a pipe the caller already closed, and that case has
                // nothing left to handle.
                try { server.Disconnect(); } catch { /* nothing useful to do now */ }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Pipe connection failed; continuing");
            }
        }
    }

    /// <summary>
    /// Routes one WU command to the handler and returns its answer. An unparsable request or an untrusted
    /// caller is answered with a refusal.
    /// </summary>
    internal async Task<WuCommandResponse> WuAsync(
        NamedPipeServerStream server,
        string request,
        CancellationToken ct)
    {
        // The request is parsed before the caller is identified, so an unparsable line is refused
        // without looking up the process behind the pipe.
        if (!WuPipeCommands.TryParse(request, out var action, out var markerId))
        {
            return WuCommandResponse.Refused("invalid_request");
        }
        var who = _callers.Identify(server);
        if (who.Refusal is not null)
        {
            _logger.LogInformation("Pipe WU request refused: {Refusal}", who.Refusal);
            return WuCommandResponse.Refused(who.Refusal);
        }
        return await _wu.HandleAsync(action, markerId, who, ct);
    }

    /// <summary>
    /// Routes one reboot command to the tracker and returns its answer. An unparsable request or an untrusted
    /// caller is answered with <c>not_allowed</c>.
    /// </summary>
    internal async Task<RebootCommandResponse> RebootAsync(
        NamedPipeServerStream server,
        string request,
        CancellationToken ct)
    {
        if (!RebootPipeCommands.TryParse(request, out var action, out var markerId))
        {
            return RebootCommandResponse.Refused("not_allowed");
        }
        // Without the tracker wired, every reboot command is refused rather than pretending to have done something.
        if (_reboot is null)
        {
            return RebootCommandResponse.Refused("no_request");
        }
        var who = _callers.Identify(server);
        if (who.Refusal is not null)
        {
            _logger.LogInformation("Pipe reboot request refused: {Refusal}", who.Refusal);
            // Every refusal reason collapses to not_allowed here, unlike the WU and backup paths,
            // which return the identity's own refusal code.
            return RebootCommandResponse.Refused("not_allowed");
        }
        return await _reboot.HandleAsync(action, markerId, who, ct);
    }

    /// <summary>Routes one backup command to the backup handler and returns its answer.</summary>
    internal async Task<BackupTrayResponse> BackupAsync(
        NamedPipeServerStream server,
        string request,
        CancellationToken ct)
    {
        if (!BackupTrayContract.TryParse(request, out var parsed))
        {
            return BackupTrayResponse.Refused("invalid_request");
        }
        var who = _callers.Identify(server);
        if (who.Refusal is not null)
        {
            _logger.LogInformation("Pipe backup request refused: {Refusal}", who.Refusal);
            return BackupTrayResponse.Refused(who.Refusal);
        }
        return await _backup.HandleAsync(parsed, who, ct);
    }

    /// <summary>
    /// Serialize the answer and never send one past 64 KiB. An oversized reply can only mean the
    /// caller will discard it, so say busy instead.
    /// </summary>
    internal byte[] BackupPayload(BackupTrayResponse answer)
    {
        var payload = BackupTrayContract.Serialize(answer);
        // At exactly 65536 bytes the reply is still sent. One byte more and it is replaced with a
        // "busy" refusal.
        if (payload.Length <= 65536)
        {
            return payload;
        }
        _logger.LogWarning("Pipe backup answer of {Bytes} bytes is over the limit; refused", payload.Length);
        return BackupTrayContract.Serialize(BackupTrayResponse.Refused("busy"));
    }

    /// <summary>
    /// Creates the pipe with an explicit DACL. Only the first instance sets FILE_FLAG_FIRST_PIPE_INSTANCE,
    /// so creation fails if another process already owns the name.
    /// </summary>
    private static NamedPipeServerStream CreatePipeServer(bool firstInstance)
    {
        // Off Windows the pipe is a Unix socket, which takes no ACL: local users may connect, as the
        // DACL below lets them, through the socket file's mode.
        if (!OperatingSystem.IsWindows())
        {
            if (firstInstance) RemoveStaleSocket("Albetro.PatchManagement.ClientTray");
            var socket = new NamedPipeServerStream("Albetro.PatchManagement.ClientTray", PipeDirection.InOut, MaxInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | (firstInstance ? PipeOptions.FirstPipeInstance : 0), 4096, 4096);
            if (firstInstance)
                File.SetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_Albetro.PatchManagement.ClientTray"),
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite
                    | UnixFileMode.OtherRead | UnixFileMode.OtherWrite);
            return socket;
        }
        // SYSTEM full control; local users may connect and exchange status only.
        var security = new PipeSecurity();
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        // Users get read, write and attribute access but no ChangePermissions, TakeOwnership or
        // CreateNewInstance, so they cannot re-ACL the pipe or host their own instances of it.
        security.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            users,
            PipeAccessRights.ReadData
            | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes
            | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions
            | PipeAccessRights.Synchronize,
            AccessControlType.Allow));

        // Asynchronous is required for WaitForConnectionAsync and the token-based reads and writes
        // to be cancellable.
        var options = PipeOptions.WriteThrough | PipeOptions.Asynchronous;
        if (firstInstance)
        {
            // Only the first instance carries this flag. Later instances attach to the name this
            // service already owns.
            options |= PipeOptions.FirstPipeInstance;
        }

        return NamedPipeServerStreamAcl.Create(
            "Albetro.PatchManagement.ClientTray",
            PipeDirection.InOut,
            MaxInstances,
            PipeTransmissionMode.Byte,
            options,
            inBufferSize: 4096,
            outBufferSize: 4096,
            security);
    }

    /// <summary>
    /// A Unix socket's file outlives its server: one that no server answers on any more is removed, so it
    /// does not read as the pipe of another process.
    /// </summary>
    private static void RemoveStaleSocket(string pipeName)
    {
        var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
        if (!File.Exists(path)) return;
        using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            probe.Connect(new UnixDomainSocketEndPoint(path));
        }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Builds the status answer.
    /// </summary>
    /// <param name="caller">
    /// The verified identity of the pipe caller, or <c>null</c> when it could not be established. It is passed
    /// only to <see cref="IBackupTrayCommands.Status"/>.
    /// </param>
    /// <remarks>
    /// The reachability fields carry <see cref="ServerContact"/>'s decision verbatim. <c>ContactAtUtc</c> is the
    /// instant the verdict was decided; it is null while reachability is still <c>pending</c>.
    /// </remarks>
    internal ClientStatusResponse BuildSnapshot(WuPipeCaller? caller = null)
    {
        // One read, because the observation holds the endpoint that was actually probed together
        // with the instant it was decided.
        var observation = _contact?.Last;
        // The network IP and the server IP are read from the store on each call, while the probed
        // endpoint and its time come from the single observation read above.
        var (address, contact) = ServerContact.Describe(
            _endpointStore.GetNetworkIp(), observation, _endpointStore.GetServerIp());
        return new ClientStatusResponse
        {
            ServiceRunning = true,
            Connected = contact == "answered",
            ServerAddress = address,
            Contact = contact,
            ContactAtUtc = contact == "pending" ? null : observation?.At.UtcDateTime,
            Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown",
            Timestamp = DateTime.UtcNow,
            Packages = new List<PackageActivity>(_activities.Snapshot()),
            Wu = _wu.Status(),
            Backup = _backup.Status(caller),
            Reboot = _reboot?.Status()
        };
    }
}
