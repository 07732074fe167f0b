/*
 * Holds the limits BackupWanGate.Limits merges from the policy and local settings, taking the
 * stricter of each pair; a null cap or window means none applies.
 */
namespace Patch.Management.Server.Backup;

/// <summary>The caps and transfer windows in force for wire traffic.</summary>
public sealed class BackupWanLimits
{
  public const long BytesPerMb = 1048576L;

  public int? MaxKbps { get; init; }
  public long? DailyBytes { get; init; }
  public long? MonthlyBytes { get; init; }
  public (int, int)? PolicyWindow { get; init; }
  /// <summary>
  /// When set, BackupWanGate.Window answers closed with no next opening, whatever the other window
  /// says.
  /// </summary>
  public bool PolicyWindowInvalid { get; init; }
  public (int, int)? LocalWindow { get; init; }
  public bool TimeBaseUtc { get; init; }
  public int? VesselUtcOffsetMin { get; init; }
}
