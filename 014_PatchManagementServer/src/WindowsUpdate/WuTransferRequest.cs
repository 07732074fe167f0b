/*
 * Describes one transfer as init-only settings. Url and PartialPath default to null with the
 * null-forgiving operator, so callers must set them or they will read as null.
 */
namespace Patch.Management.Server.WindowsUpdate;

public sealed class WuTransferRequest
{
    public string Url { get; init; } = null!;
    public bool Mirror { get; init; }
    public string PartialPath { get; init; } = null!;
    public long Size { get; init; }
    public long BytesDone { get; init; }
    public string? Validator { get; init; }
    public string? ValidatorKind { get; init; }
    public bool NoResume { get; init; }
    public int FullRestarts { get; init; }

    /// <summary>
    /// Defaults to long.MaxValue, the largest byte count a long can hold.
    /// </summary>
    public long AllowanceBytes { get; init; } = long.MaxValue;

    public TimeSpan GuardPeriod { get; init; } = TimeSpan.FromMinutes(10);
    /// <summary>
    /// 256L * 1024 is 262,144 bytes; the L suffix makes the product a long.
    /// </summary>
    public long GuardMinBytes { get; init; } = 256L * 1024;
    public WuTokenBucket? Throttle { get; init; }
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(120);
    public DateTimeOffset? Deadline { get; init; }
    public Uri? Proxy { get; init; }
}
