using System.Text.Json;
using System.Text.Json.Serialization;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Backup;
using static Patch.Management.Core.Backup.BackupCrypto;

namespace Patch.Management.Server.Backup;

/// <summary>
/// The backup recovery escrow files kept in the protected auth folder.
/// </summary>
/// <remarks>
/// <para>
/// <c>backup-recovery.dat</c> is the MACHINE's escrowed canonical recovery code. <c>backup-rehydrate.dat</c> is
/// one durable rehydrate REQUEST: the code the operator typed, store_id nullable, requested_ms.
/// </para>
/// </remarks>
public sealed class BackupRecoveryFiles(AuthFolder folder)
{
    /// <summary>Domain mark of the DISPLAY identifier.</summary>
    private const string FingerprintDomain = "pm3:backup-escrow-fp:v1|";

    private readonly AuthFolder _folder = folder ?? throw new ArgumentNullException(nameof(folder));

    // -------------------------- machine escrow --------------------------

    /// <summary>
    /// Reads the MACHINE's escrowed canonical recovery code into <paramref name="file"/>, decrypted and validated.
    /// Any status other than <see cref="AuthFileStatus.Ok"/> from the folder is passed on; a malformed file is
    /// <see cref="AuthFileStatus.Invalid"/>.
    /// </summary>
    public AuthFileStatus TryReadCode(out BackupRecoveryCodeFile? file)
    {
        file = null;
        // Both the file name and the purpose string must match what WriteCode uses, or the read
        // cannot find or open the file.
        AuthFileStatus raw = _folder.TryRead("backup-recovery.dat", "pm3:backup-recovery:v1", out byte[] json, out _);
        if (raw != AuthFileStatus.Ok) return raw;

        try
        {
            // Only JsonException is caught; any other exception from deserializing propagates to
            // the caller, after the finally has still cleared the buffer.
            var parsed = JsonSerializer.Deserialize<BackupRecoveryCodeFile>(json, BackupJson.Options);
            // Version, null and canonical form are checked here, so a file that decrypts but holds
            // a wrong version or a non-canonical code reads as Invalid, not Ok.
            if (parsed == null || parsed.V != 1 || !RecoveryCode.IsCanonical(parsed.Code)) return AuthFileStatus.Invalid;
            file = parsed;
            return AuthFileStatus.Ok;
        }
        catch (JsonException) { return AuthFileStatus.Invalid; }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// Escrows the machine's CANONICAL recovery code. <paramref name="shownMs"/> is when the operator
    /// acknowledged it.
    /// </summary>
    public void WriteCode(string canonical, long? shownMs)
    {
        if (!RecoveryCode.IsCanonical(canonical))
            throw new ArgumentException("Not a canonical recovery code.", nameof(canonical));

        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(
            new BackupRecoveryCodeFile { Code = canonical, ShownMs = shownMs }, BackupJson.Options);
        // The serialized buffer holds the plaintext code, so it is cleared even when the write
        // throws.
        try { _folder.Write("backup-recovery.dat", "pm3:backup-recovery:v1", bytes); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// The DISPLAY identifier of a canonical code: the first 16 lowercase hex characters of
    /// SHA-256(the domain-marked ASCII of the canonical text).
    /// </summary>
    public static string Fingerprint(string canonical)
    {
        if (!RecoveryCode.IsCanonical(canonical))
            throw new ArgumentException("Not a canonical recovery code.", nameof(canonical));
        // The domain mark keeps this hash apart from any other SHA-256 over the same code, and 16
        // hex characters keep 64 bits of it for display.
        return Sha256Hex(System.Text.Encoding.ASCII.GetBytes(FingerprintDomain + canonical))[..16];
    }

    // -------------------------- rehydrate request --------------------------

    /// <summary>
    /// Reads the durable rehydrate request into <paramref name="request"/>, validated.
    /// </summary>
    public AuthFileStatus TryReadRehydrate(out BackupRehydrateRequest? request)
    {
        request = null;
        // File name and purpose string must stay in step with WriteRehydrate, or a written request
        // can no longer be read back.
        AuthFileStatus raw = _folder.TryRead("backup-rehydrate.dat", "pm3:backup-rehydrate:v1", out byte[] json, out _);
        if (raw != AuthFileStatus.Ok) return raw;

        try
        {
            var parsed = JsonSerializer.Deserialize<BackupRehydrateRequest>(json, BackupJson.Options);
            // A present store_id must be a UUID; a missing one stays null and is accepted, so a
            // request without a store still reads as Ok.
            if (parsed == null || parsed.V != 1 || !RecoveryCode.IsCanonical(parsed.Code)
                || (parsed.StoreId != null && !BackupObjectKey.IsUuid(parsed.StoreId))) return AuthFileStatus.Invalid;
            request = parsed;
            return AuthFileStatus.Ok;
        }
        catch (JsonException) { return AuthFileStatus.Invalid; }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>
    /// Writes the rehydrate request.
    /// </summary>
    public void WriteRehydrate(BackupRehydrateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the code is checked before writing; a bad StoreId or version is written as given,
        // and TryReadRehydrate will later report it as Invalid.
        if (!RecoveryCode.IsCanonical(request.Code))
            throw new ArgumentException("Not a canonical recovery code.", nameof(request));

        // Serialized with the same BackupJson options the reader uses, so property names and null
        // handling round-trip.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(request, BackupJson.Options);
        try { _folder.Write("backup-rehydrate.dat", "pm3:backup-rehydrate:v1", bytes); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>Deletes the rehydrate request.</summary>
    public void DeleteRehydrate() => _folder.Delete("backup-rehydrate.dat");
}

/// <summary>The MACHINE's escrowed canonical recovery code file: exactly one decrypted JSON object.</summary>
public sealed class BackupRecoveryCodeFile
{
    /// <summary>
    /// Defaults to 1 so new instances serialize as version 1; a file with any other "v" reads as
    /// Invalid.
    /// </summary>
    [JsonPropertyName("v")] public int V { get; set; } = 1;
    /// <summary>The canonical recovery code text.</summary>
    [JsonPropertyName("code")] public string Code { get; set; } = null!;
    /// <summary>
    /// UTC ms when the operator acknowledged the recovery code was recorded; null until reported.
    /// </summary>
    [JsonPropertyName("shown_ms")] public long? ShownMs { get; set; }
}

/// <summary>
/// The durable rehydrate request: the canonical code the operator typed, plus the backup store_id, which may be
/// null.
/// </summary>
public sealed class BackupRehydrateRequest
{
    [JsonPropertyName("v")] public int V { get; set; } = 1;
    [JsonPropertyName("code")] public string Code { get; set; } = null!;
    /// <summary>
    /// Null means no store is named; when set, it must be a UUID to read back as valid.
    /// </summary>
    [JsonPropertyName("store_id")] public string? StoreId { get; set; }
    /// <summary>UTC ms the operator requested the rehydrate.</summary>
    [JsonPropertyName("requested_ms")] public long RequestedMs { get; set; }
}

/// <summary>
/// Plain result holder with no checks of its own; every field keeps its default until set.
/// </summary>
public sealed class BackupRehydrateResult
{
    public string? State { get; set; }
    public string? Error { get; set; }
    public int Revisions { get; set; }
    public int Skipped { get; set; }
}
