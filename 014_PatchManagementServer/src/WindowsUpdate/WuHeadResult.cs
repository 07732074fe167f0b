/*
 * Carries the outcome of a probe as init-only properties: nullable members stay null unless set,
 * and both flags default to false.
 */
namespace Patch.Management.Server.WindowsUpdate;

public sealed class WuHeadResult
{
    public int? Status { get; init; }
    public long? Length { get; init; }
    public string? Validator { get; init; }
    public string? ValidatorKind { get; init; }
    public bool RangesRefused { get; init; }
    public string? Error { get; init; }
    public bool Refused { get; init; }
}
