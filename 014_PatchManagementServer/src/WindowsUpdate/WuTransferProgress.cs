/*
 * Holds a snapshot of a transfer's counters and resume state, set once through init accessors; the
 * counters default to zero and the strings to null.
 */
namespace Patch.Management.Server.WindowsUpdate;

public sealed class WuTransferProgress
{
    public long BytesDone { get; init; }
    public string? Validator { get; init; }
    public string? ValidatorKind { get; init; }
    public bool NoResume { get; init; }
    public int FullRestarts { get; init; }
    public long WanBytes { get; init; }
    public long WastedBytes { get; init; }
    public long ActiveMs { get; init; }
}
