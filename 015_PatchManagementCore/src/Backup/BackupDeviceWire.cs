namespace Patch.Management.Core.Backup;

// The device's own routes of the backup protocol (Backup/v1/hello, enroll, me) and the error bodies
// every route answers with. Names go on the wire in snake_case (BackupJson).

/// <summary>An error body: one stable code, e.g. <c>backup_unavailable</c>, <c>invalid_path</c>, <c>busy</c>.</summary>
public sealed class BackupError
{
    public string Error { get; set; } = string.Empty;
}

/// <summary>The <c>quota_exceeded</c> body.</summary>
public sealed class BackupQuotaError
{
    public string Error { get; set; } = "quota_exceeded";
}

/// <summary>The <c>upload_incomplete</c> body of a commit: the chunk indexes the server still lacks.</summary>
public sealed class BackupUploadIncompleteError
{
    public string Error { get; set; } = "upload_incomplete";
    public List<int>? Needed { get; set; }
}

/// <summary>GET hello: the server key the device must hold, and whether enrollment is open.</summary>
public sealed class BackupHelloResponse
{
    public string ServerKeyId { get; set; } = string.Empty;
    public string? Enroll { get; set; }
}

/// <summary>POST enroll: the device's key agreement key and what identifies its machine (display only).</summary>
public sealed class BackupEnrollRequest
{
    /// <summary>The device's P-256 public key, SubjectPublicKeyInfo DER (base64 on the wire).</summary>
    public byte[]? KxPub { get; set; }
    public string? MachineUid { get; set; }
    public string? MachineFingerprint { get; set; }
    public string? Hostname { get; set; }
    public string? AgentVersion { get; set; }
}

/// <summary>The enroll answer: the device's id and status, and the server key its LAN keys derive from.</summary>
public sealed class BackupEnrollResponse
{
    public string DeviceId { get; set; } = string.Empty;
    /// <summary><c>pending</c> until an administrator approves the device, then <c>active</c>.</summary>
    public string Status { get; set; } = string.Empty;
    public string ServerKeyId { get; set; } = string.Empty;
    /// <summary>The server's P-256 public key, SubjectPublicKeyInfo DER.</summary>
    public byte[]? ServerKxPub { get; set; }
}

/// <summary>GET me: who the device is to the server, its holds, quota, limits and the policy etag.</summary>
public sealed class BackupMeResponse
{
    public string DeviceId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public List<BackupHold>? Holds { get; set; }
    public BackupQuota? Quota { get; set; }
    public BackupLimits? Limits { get; set; }
    public string? PolicyEtag { get; set; }
    /// <summary><c>ok</c>, <c>full</c>, <c>key_mismatch</c> or <c>unavailable</c>.</summary>
    public string? StoreState { get; set; }
    public string ServerKeyId { get; set; } = string.Empty;
    public BackupMeCloud? Cloud { get; set; }
}

/// <summary>An open deletion hold on one of the device's roots.</summary>
public sealed class BackupHold
{
    public string? HoldId { get; set; }
    public string? RootId { get; set; }
    /// <summary><c>mass_delete</c> or <c>root_missing</c>.</summary>
    public string? Kind { get; set; }
}

/// <summary>The device's quota; <see cref="Bytes"/> null means none.</summary>
public sealed class BackupQuota
{
    public long? Bytes { get; set; }
    public long Used { get; set; }
}

public sealed class BackupLimits
{
    public long MaxFileBytes { get; set; }
}

/// <summary>The off-site replication of the server's store, as far as the device is told.</summary>
public sealed class BackupMeCloud
{
    /// <summary>One of <see cref="BackupCloudStates.All"/>.</summary>
    public string State { get; set; } = BackupCloudStates.Off;
    public long? LastReplicatedMs { get; set; }
    public long BacklogBytes { get; set; }
}
