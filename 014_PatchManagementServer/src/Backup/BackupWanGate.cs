using System;
using System.Globalization;
using Patch.Management.Core.Backup;
using Patch.Management.Core.Timing;
using Patch.Management.EFCore.Backup;

namespace Patch.Management.Server.Backup;

/// <summary>Wire and byte caps under one roof: spooling, bundle downloads,
/// destination upload pacing, and the tours that spend the store's cloud
/// budget. The transfer window of the policy is read here too, as a little
/// extra calendar logic over the day the rest of the window is counted in.
/// One answer per question, so the caps do not differ between tours.</summary>
public sealed class BackupWanGate
{
  readonly BackupStoreSettings _settings;
  readonly TimeProvider _time;

  readonly object _gate = new ();

  /// <summary>The bucket is rebuilt when the limit on it changes; both are
  /// read and replaced under the lock.</summary>
  int? _bucketKbps;
  /// <summary>
  /// Replaced, not adjusted, on a limit change, so tokens saved under the old rate do not carry
  /// over.
  /// </summary>
  TokenBucket _bucket;

  public BackupWanGate(BackupStoreSettings settings, TimeProvider time)
  {
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    _time = time ?? throw new ArgumentNullException(nameof(time));
  }

  public BackupWanLimits Limits(BackupCloudPolicyResponse policy)
  {
    ArgumentNullException.ThrowIfNull(policy);
    var wan = policy.Wan ?? new BackupCloudWan();
    (int, int)? policyWindow = null;
    var policyWindowInvalid = false;
    var timeBaseUtc = false;
    int? vesselOffsetMin = null;
    var window = wan.Window;
    if (window is not null)
    {
      timeBaseUtc = window.TimeBase == "utc";
      // The vessel offset is dropped under a UTC base, so UtcOffset never mixes the two.
      vesselOffsetMin = timeBaseUtc ? null : window.VesselUtcOffsetMin;
      // An unknown time base, an unparsable clock, or an offset outside ±840 minutes (±14 hours)
      // invalidates the whole window.
      if (window.TimeBase is not ("utc" or "vessel_local")
        || Core.Timing.TransferWindow.ParseClock(window.From) is not { } from
        || Core.Timing.TransferWindow.ParseClock(window.To) is not { } to
        || vesselOffsetMin is < -840 or > 840)
      {
        // The local window cannot be spent against a calendar it does not
        // name. An unset calendar means a transfer in the wrong hours, which
        // is a billing and a port risk: stopping is the only behavior left.
        policyWindowInvalid = true;
      }
      else
      {
        policyWindow = (from, to);
      }
    }
    (int, int)? localWindow =
      _settings.CloudWindow is not null
      && Core.Timing.TransferWindow.TryParseRange(_settings.CloudWindow, out var localFrom, out var localTo)
        ? (localFrom, localTo)
        : null;
    return new BackupWanLimits
    {
      MaxKbps = Tighter(wan.MaxKbps > 0 ? wan.MaxKbps : default(int?), _settings.CloudMaxKbps),
      DailyBytes = Tighter(wan.DailyMb > 0 ? wan.DailyMb : default(int?), _settings.CloudDailyMb) is { } daily
        ? daily * BackupWanLimits.BytesPerMb
        : default(long?),
      MonthlyBytes = Tighter(wan.MonthlyMb > 0 ? wan.MonthlyMb : default(int?), _settings.CloudMonthlyMb) is { } monthly
        ? monthly * BackupWanLimits.BytesPerMb
        : default(long?),
      PolicyWindow = policyWindow,
      PolicyWindowInvalid = policyWindowInvalid,
      LocalWindow = localWindow,
      TimeBaseUtc = timeBaseUtc,
      VesselUtcOffsetMin = vesselOffsetMin,
    };
  }

  /// <summary>The stricter of two optional limits.</summary>
  static int? Tighter(int? a, int? b) => a is null
    ? b
    : b is null ? a : Math.Min(a.Value, b.Value);

  /// <summary>Calendar offset for the windows. Policy times belong to the
  /// vessel, so an instant is judged by the vessel's clock when the policy
  /// names its offset. The node's own zone is used only when the policy
  /// offers nothing better; a UTC time base uses no offset.</summary>
  public TimeSpan UtcOffset(BackupWanLimits limits, DateTimeOffset utcNow)
  {
    if (limits.TimeBaseUtc)
      return TimeSpan.Zero;
    // Without a vessel offset, the node's zone is asked for the offset at utcNow, so daylight
    // saving is followed.
    return limits.VesselUtcOffsetMin is { } vessel
      ? TimeSpan.FromMinutes(vessel)
      : _time.LocalTimeZone.GetUtcOffset(utcNow);
  }

  /// <summary>Both windows left in force are judged together: transferring
  /// for a policy window above and into the node's quiet hours below
  /// isn't among the options (the unit of the answer is the shared
  /// intersection, not the policy alone).</summary>
  public BackupWindowDecision Window(BackupWanLimits limits, DateTimeOffset utcNow)
  {
    if (limits.PolicyWindowInvalid)
      return new BackupWindowDecision(false, null, null);
    var offset = UtcOffset(limits, utcNow);
    DateTimeOffset? until = null;
    // The policy window is tested before the node window; the first closed one decides the answer.
    foreach (var window in new[] { limits.PolicyWindow, limits.LocalWindow })
    {
      if (window is not { } hours)
        continue;
      if (Core.Timing.TransferWindow.OpenUntil(hours.Item1, hours.Item2, utcNow, offset) is not { } end)
        return new BackupWindowDecision(false, null,
          Core.Timing.TransferWindow.NextOpen(hours.Item1, utcNow, offset));
      // When both are open, the earlier end is reported, since transfer must stop when either
      // closes.
      if (until is null || end < until.Value)
        until = end;
    }
    return new BackupWindowDecision(true, until, null);
  }

  /// <summary>Starts a new day and a new month before counting, so a tour
  /// that finds the dates moved away starts from zero instead of the
  /// neighbour's amounts.</summary>
  public void Roll(BackupCloudStateRecord state, BackupWanLimits limits, DateTimeOffset utcNow)
  {
    var (day, month) = Period(limits, utcNow);
    // Day and month are compared as strings from Period, so a changed offset can move the current
    // day and reset it.
    if (state.budget_day != day)
    {
      state.budget_day = day;
      state.budget_day_bytes = 0;
    }
    if (state.budget_month != month)
    {
      state.budget_month = month;
      state.budget_month_bytes = 0;
    }
  }

  /// <summary>Bytes the caps still leave for the store's own tours,
  /// judged against the clock of the calendar.</summary>
  public long Remaining(BackupCloudStateRecord state, BackupWanLimits limits, DateTimeOffset utcNow)
  {
    Roll(state, limits, utcNow);
    // With no caps this stays long.MaxValue.
    var remaining = long.MaxValue;
    if (limits.DailyBytes is { } daily)
      remaining = Math.Min(remaining, Math.Max(0, daily - state.budget_day_bytes));
    if (limits.MonthlyBytes is { } monthly)
      remaining = Math.Min(remaining, Math.Max(0, monthly - state.budget_month_bytes));
    return remaining;
  }

  public void Count(BackupCloudStateRecord state, BackupWanLimits limits, DateTimeOffset utcNow, long bytes)
  {
    // Zero or negative byte counts are ignored and do not roll the period.
    if (bytes <= 0)
      return;
    // Rolling first means bytes sent just after midnight land in the new day, not the old total.
    Roll(state, limits, utcNow);
    state.budget_day_bytes += bytes;
    state.budget_month_bytes += bytes;
  }

  /// <summary>Current day and month under the policy calendar.</summary>
  public (string Day, string Month) Period(BackupWanLimits limits, DateTimeOffset utcNow)
  {
    // The day is taken under the same offset as the windows, so budgets and hours share one
    // calendar.
    var day = Core.Timing.TransferWindow.Day(utcNow, UtcOffset(limits, utcNow));
    return (day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
      day.ToString("yyyy-MM", CultureInfo.InvariantCulture));
  }

  /// <summary>The shared bucket for wire traffic, current limit. One
  /// bucket on purpose: spooling and reads are the same link, and two
  /// caps would add up past what was asked for.</summary>
  public TokenBucket Bucket(BackupWanLimits limits)
  {
    lock (_gate)
    {
      // A null limits object or a null MaxKbps both select an unlimited bucket, and switching
      // between them also rebuilds it.
      if (_bucket is null || _bucketKbps != limits?.MaxKbps)
      {
        _bucketKbps = limits?.MaxKbps;
        _bucket = TokenBucket.ForKbps(_time, _bucketKbps);
      }
      return _bucket;
    }
  }
}
