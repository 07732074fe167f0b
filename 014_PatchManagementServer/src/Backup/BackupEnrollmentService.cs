using Microsoft.Extensions.Logging;
using Patch.Management.Core.Backup;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

public enum BackupEnrollOutcome
{
    Created,
    Replayed,
    Conflict,
    TooMany,
    Unavailable,
    Invalid
}

public sealed record BackupEnrollResult(BackupEnrollOutcome Outcome, BackupEnrollResponse? Response = null, TimeSpan? RetryAfter = null);

/// <summary>
/// Enrolls backup devices. The site's LAN signature is the proof (the route is site-only); a device
/// enrolls pending with its own P-256 key and becomes active once an administrator approves it. The same
/// key sent again from the same machine answers the stored device (a replay), from another machine a
/// conflict. New pending devices are limited per hour, so a LAN peer with the site key cannot flood the
/// approval list.
/// </summary>
public sealed class BackupEnrollmentService
{
    internal const int MaxPendingPerHour = 20;
    private static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private readonly IBackupDeviceRepository _devices;
    private readonly BackupServerIdentity _identity;
    private readonly TimeProvider _time;
    private readonly ILogger<BackupEnrollmentService> _logger;
    private long _throttledUntilTicks;

    public BackupEnrollmentService(IBackupDeviceRepository devices, BackupServerIdentity identity,
        TimeProvider time, ILogger<BackupEnrollmentService> logger)
    {
        _devices = devices ?? throw new ArgumentNullException(nameof(devices));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary><c>open</c>, or <c>throttled</c> while the last enrollment was refused as one too many.</summary>
    public string EnrollState => _time.GetUtcNow().UtcTicks < Interlocked.Read(ref _throttledUntilTicks) ? "throttled" : "open";

    /// <summary>The status as a device is told it.</summary>
    public static string WireStatus(string status)
        => status is BackupDeviceRecord.StatusActive or BackupDeviceRecord.StatusRevoked ? status : BackupDeviceRecord.StatusPending;

    public async Task<BackupEnrollResult> EnrollAsync(BackupEnrollRequest request, string? remoteAddress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        var key = _identity.Key;
        if (key is null)
            return new BackupEnrollResult(BackupEnrollOutcome.Unavailable);

        var deviceId = Guid.NewGuid();
        var hostname = request.Hostname ?? "";
        var agent = request.AgentVersion ?? "";
        if (request.KxPub is not { Length: > 0 } kxPub || !key.TryDeriveLanKeys(kxPub, deviceId.ToString("D"), out _)
            || !BackupObjectKey.IsUuid(request.MachineUid) || !IsHex64(request.MachineFingerprint)
            || hostname.Length > 63 || (hostname.Length > 0 && !BackupPathRules.IsDisplayText(hostname, 63))
            || agent.Length > 64 || (agent.Length > 0 && !BackupPathRules.IsDisplayText(agent, 64)))
            return new BackupEnrollResult(BackupEnrollOutcome.Invalid);

        var thumbprint = BackupCrypto.Sha256Hex(kxPub);
        var known = await _devices.FindByThumbprintAsync(thumbprint, ct);
        if (known is not null)
            return Again(known, request, key);

        var now = _time.GetUtcNow();
        if (await _devices.CountPendingSinceAsync((now - Window).UtcDateTime, ct) >= MaxPendingPerHour)
        {
            Interlocked.Exchange(ref _throttledUntilTicks, (now + Window).UtcTicks);
            _logger.LogWarning("Backup enrollment from {Address} refused: {Max} devices enrolled within the hour",
                remoteAddress ?? "(unknown)", MaxPendingPerHour);
            return new BackupEnrollResult(BackupEnrollOutcome.TooMany, RetryAfter: Window);
        }

        var device = new BackupDeviceRecord
        {
            device_id = deviceId,
            status = BackupDeviceRecord.StatusPending,
            kx_pub = kxPub,
            key_thumbprint = thumbprint,
            machine_fingerprint = request.MachineFingerprint!,
            machine_uid = Guid.ParseExact(request.MachineUid!, "D"),
            hostname = hostname,
            agent_version = agent,
            enrolled_at = now.UtcDateTime
        };
        try
        {
            await _devices.AddAsync(device, ct);
        }
        catch (BackupDeviceConflictException)
        {
            // Another request stored the same key first.
            known = await _devices.FindByThumbprintAsync(thumbprint, ct);
            return known is null ? new BackupEnrollResult(BackupEnrollOutcome.Conflict) : Again(known, request, key);
        }
        _logger.LogInformation("Backup device {DeviceId} ({Hostname}) enrolled from {Address}; pending approval",
            deviceId, hostname, remoteAddress ?? "(unknown)");
        return new BackupEnrollResult(BackupEnrollOutcome.Created, Response(device, key));
    }

    /// <summary>A stored key: the same machine is answered its device again, another machine (or a
    /// revoked device) is a conflict.</summary>
    private static BackupEnrollResult Again(BackupDeviceRecord known, BackupEnrollRequest request, BackupServerKey key)
        => known.status != BackupDeviceRecord.StatusRevoked
            && known.machine_uid.ToString("D") == request.MachineUid
            && known.machine_fingerprint == request.MachineFingerprint
            ? new BackupEnrollResult(BackupEnrollOutcome.Replayed, Response(known, key))
            : new BackupEnrollResult(BackupEnrollOutcome.Conflict);

    private static BackupEnrollResponse Response(BackupDeviceRecord device, BackupServerKey key) => new()
    {
        DeviceId = device.device_id.ToString("D"),
        Status = WireStatus(device.status),
        ServerKeyId = key.KeyId,
        ServerKxPub = key.PublicKey
    };

    private static bool IsHex64(string? text)
        => text is { Length: 64 } && text.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
