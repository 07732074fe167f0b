using System;
using Patch.Management.Core.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>
/// Protocol-agnostic outcome of a backup store call. It carries a status code and one of the following:
/// a body to be serialized, raw bytes, or nothing. It can also carry a retry-after hint.
/// </summary>
public sealed class BackupStoreResult
{
    /// <summary>
    /// Private so the factories below hold the rule that Body and Raw are never both set; every
    /// result carries a body, raw bytes, or neither.
    /// </summary>
    private BackupStoreResult(int status, object? body, byte[]? raw, TimeSpan? retryAfter)
    {
        Status = status;
        Body = body;
        Raw = raw;
        RetryAfter = retryAfter;
    }

    public int      Status     { get; }
    public object?  Body       { get; }
    public byte[]?  Raw        { get; }
    public TimeSpan? RetryAfter { get; }

    /// <summary>
    /// Null when Body is not one of the three error types, including success bodies and Bytes or
    /// Empty results.
    /// </summary>
    public string? Error => Body switch
    {
        BackupError b                     => b.Error,
        BackupQuotaError b                => b.Error,
        BackupUploadIncompleteError b     => b.Error,
        _                                 => null,
    };

    public static BackupStoreResult Json(int status, object body, TimeSpan? retryAfter = null)
        => new(status, body ?? throw new ArgumentNullException(nameof(body)), null, retryAfter);
    public static BackupStoreResult Ok(object body) => Json(200, body);
    public static BackupStoreResult Fail(int status, string code, TimeSpan? retryAfter = null)
        => Json(status, new BackupError { Error = code }, retryAfter);
    /// <summary>
    /// Raw results are always status 200 and carry no retry hint.
    /// </summary>
    public static BackupStoreResult Bytes(byte[] raw) => new(200, null, raw ?? throw new ArgumentNullException(nameof(raw)), null);
    /// <summary>
    /// Empty leaves Body, Raw and RetryAfter all null, so only Status is meaningful.
    /// </summary>
    public static BackupStoreResult Empty(int status) => new(status, null, null, null);
}
