using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup.Engine;

public enum BackupActivationState
{
    /// <summary>The backup does nothing: the PM server has no backup routes, or not asked yet.</summary>
    Dormant,
    Active,
}

/// <summary>Whether the backup works at all on this device: the PM server must have backup routes.</summary>
public sealed class BackupActivation(IBackupHost host, ILogger<BackupActivation> logger)
{
    private readonly IBackupHost _host = host ?? throw new ArgumentNullException(nameof(host));
    private readonly ILogger<BackupActivation> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private volatile int _state = (int)BackupActivationState.Dormant;

    public BackupActivationState State => (BackupActivationState)_state;

    /// <summary>Turns the backup on, unless the older file backup client still runs on this machine.</summary>
    public void Activate()
    {
        if (_host.LegacyFileBackupInstalled())
        {
            Deactivate("the older file backup client is installed");
            return;
        }
        if (Interlocked.Exchange(ref _state, (int)BackupActivationState.Active) != (int)BackupActivationState.Active)
            _logger.LogInformation("Backup is active: the PM server has backup routes");
    }

    public void Deactivate(string reason)
    {
        if (Interlocked.Exchange(ref _state, (int)BackupActivationState.Dormant) != (int)BackupActivationState.Dormant)
            _logger.LogInformation("Backup is dormant: {Reason}", reason);
    }
}

/// <summary>
/// Enrolls this device with the PM server's backup service and follows its status. <see cref="State"/>
/// is <c>idle</c> while nothing is to be done; otherwise it names what the device waits for
/// (<c>pending</c> approval, <c>enroll_closed</c>, <c>enroll_conflict</c>, <c>enroll_wait</c>, <c>error</c>).
/// </summary>
public sealed class BackupEnrollment(BackupDeviceStore devices, BackupServerClient server, BackupActivation activation,
    ILogger<BackupEnrollment> logger)
{
    private readonly BackupDeviceStore _devices = devices ?? throw new ArgumentNullException(nameof(devices));
    private readonly BackupServerClient _server = server ?? throw new ArgumentNullException(nameof(server));
    private readonly BackupActivation _activation = activation ?? throw new ArgumentNullException(nameof(activation));
    private readonly ILogger<BackupEnrollment> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private volatile string _state = "idle";

    public string State => _state;

    /// <summary>
    /// Asks the server whether it has backup routes (hello), and enrolls or checks this device under
    /// the server key it names. A server that does not answer leaves everything as it was.
    /// </summary>
    public async Task ProbeAsync(string serverIp, CancellationToken ct)
    {
        var hello = await _server.HelloAsync(serverIp, ct).ConfigureAwait(false);
        if (hello.Kind == BackupAnswerKind.NotFound)
        {
            _activation.Deactivate("the PM server has no backup routes (plain 404 on hello)");
            return;
        }
        var answer = hello.Kind == BackupAnswerKind.PreAuth && hello.Status == 200 ? hello.Read<BackupHelloResponse>() : null;
        if (answer is null || string.IsNullOrEmpty(answer.ServerKeyId))
        {
            _logger.LogDebug("Backup hello answered {Status} {Kind}", hello.Status, hello.Kind);
            return;
        }
        _activation.Activate();
        if (_activation.State != BackupActivationState.Active)
            return;

        var status = _devices.Load(out var identity);
        if (status == AuthFileStatus.Ok && identity is { Enrolled: true } && identity.ServerKeyId == answer.ServerKeyId)
        {
            using var session = identity.OpenSession();
            var me = session is null ? null : await _server.MeAsync(serverIp, session, ct).ConfigureAwait(false);
            if (me?.Body is { } body)
            {
                Keep(identity, body.Status);
                return;
            }
            if (me is { Kind: BackupAnswerKind.PreAuth, Error: "bkp_device_pending" })
            {
                Keep(identity, "pending");
                return;
            }
            // Only a device the server no longer takes enrolls again; anything else waits for the next probe.
            if (session is not null && me is not { Kind: BackupAnswerKind.PreAuth, Error: "bkp_unknown_device" or "bkp_device_revoked" or "bkp_invalid_signature" })
                return;
            _logger.LogWarning("Backup: the PM server no longer takes this device ({Error}); it enrolls again", me?.Error ?? "keys");
        }
        else if (identity is { Enrolled: true })
        {
            _logger.LogInformation("Backup: the PM server key is {KeyId}; the device enrolls under it", answer.ServerKeyId);
        }

        if (answer.Enroll == "closed")
        {
            _state = "enroll_closed";
            return;
        }
        await EnrollAsync(serverIp, answer.ServerKeyId, identity?.MachineUid, ct).ConfigureAwait(false);
    }

    private async Task EnrollAsync(string serverIp, string serverKeyId, string? machineUid, CancellationToken ct)
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var fresh = new BackupDeviceIdentity { KxPrivate = key.ExportPkcs8PrivateKey() };
        if (BackupObjectKey.IsUuid(machineUid))
            fresh.MachineUid = machineUid!;
        var reply = await _server.EnrollAsync(serverIp, new BackupEnrollRequest
        {
            KxPub = key.PublicKey.ExportSubjectPublicKeyInfo(),
            MachineUid = fresh.MachineUid,
            MachineFingerprint = BackupCrypto.Sha256Hex(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())),
            Hostname = Environment.MachineName,
            AgentVersion = typeof(BackupEnrollment).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
        }, ct).ConfigureAwait(false);
        var enrolled = reply is { Kind: BackupAnswerKind.PreAuth, Status: 200 or 201 } ? reply.Read<BackupEnrollResponse>() : null;
        // The server must name the key it was asked under, and hand over exactly that key.
        if (enrolled is null || !BackupObjectKey.IsUuid(enrolled.DeviceId) || enrolled.ServerKeyId != serverKeyId
            || enrolled.ServerKxPub is not { Length: > 0 } pub || BackupCrypto.Sha256Hex(pub)[..32] != serverKeyId)
        {
            _state = reply.Status switch { 409 => "enroll_conflict", 429 => "enroll_wait", _ => "error" };
            _logger.LogWarning("Backup enrollment answered {Status} {Error}", reply.Status, reply.Error ?? "(no code)");
            return;
        }
        fresh.DeviceId = enrolled.DeviceId;
        fresh.ServerKeyId = enrolled.ServerKeyId;
        fresh.ServerKxPub = pub;
        fresh.Status = enrolled.Status;
        _devices.Save(fresh);
        _state = fresh.Status == "active" ? "idle" : "pending";
        _logger.LogInformation("Backup: the device enrolled as {DeviceId} ({Status})", enrolled.DeviceId, enrolled.Status);
    }

    private void Keep(BackupDeviceIdentity identity, string? status)
    {
        if (identity.Status != status)
        {
            identity.Status = status;
            _devices.Save(identity);
        }
        _state = status == "active" ? "idle" : "pending";
    }
}
