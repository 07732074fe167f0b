namespace Patch.Management.Core.WindowsUpdate;

/// <summary>An open span of time, From inclusive, To exclusive.</summary>
public readonly record struct WuInterval(DateTimeOffset From, DateTimeOffset To);

/// <summary>Turns a policy's windows into the concrete spans of the coming days.</summary>
public static class WuIntervals
{
    /// <summary>How far ahead spans are resolved.</summary>
    public static readonly TimeSpan Horizon = TimeSpan.FromDays(7);

    /// <summary>
    /// The spans from <paramref name="now"/> to the horizon in which <paramref name="kind"/> may
    /// happen: the daily window placed in the zone <paramref name="localOffset"/> gives (or the
    /// whole horizon when the window is unset and <paramref name="openWhenUnset"/>, or for an
    /// expedited release), plus the extra windows, less the blackouts, in order and merged. With
    /// an unknown zone a daily window cannot be placed and only the extra windows count.
    /// </summary>
    public static IReadOnlyList<WuInterval> Resolve(WuEnvelopeWindow? daily, bool openWhenUnset,
        IReadOnlyList<WuEnvelopeSpan> extra, IReadOnlyList<WuEnvelopeSpan> blackouts, string kind,
        DateTimeOffset now, Func<DateTimeOffset, TimeSpan> localOffset, bool expedite = false, bool unknownZone = false)
    {
        var end = now + Horizon;
        var open = new List<WuInterval>();
        if (expedite || (daily is null && openWhenUnset))
        {
            open.Add(new WuInterval(now, end));
        }
        else if (daily is not null && !unknownZone)
        {
            // From yesterday, so a window that opened last night and is still open counts.
            var today = DateOnly.FromDateTime(now.ToOffset(localOffset(now)).DateTime);
            for (var day = today.AddDays(-1); day <= DateOnly.FromDateTime(end.ToOffset(localOffset(end)).DateTime); day = day.AddDays(1))
            {
                if (!daily.OpensOn(day.DayOfWeek)) continue;
                var closesOn = daily.End <= daily.Start ? day.AddDays(1) : day;
                open.Add(new WuInterval(Place(day.ToDateTime(daily.Start), localOffset), Place(closesOn.ToDateTime(daily.End), localOffset)));
            }
        }
        open.AddRange((extra ?? []).Where(s => s.Applies(kind)).Select(s => new WuInterval(s.From, s.To)));

        var result = new List<WuInterval>();
        foreach (var span in Merge(open.Select(s => Clip(s, now, end))))
        {
            result.AddRange(Subtract(span, (blackouts ?? []).Where(b => b.Applies(kind) && b.From < b.To)));
        }
        return result;
    }

    /// <summary>A wall-clock time of the policy's zone as an instant; the offset is read at that instant, so a daylight-saving change is followed.</summary>
    private static DateTimeOffset Place(DateTime local, Func<DateTimeOffset, TimeSpan> localOffset)
    {
        var guess = new DateTimeOffset(local, TimeSpan.Zero);
        var offset = localOffset(guess - localOffset(guess));
        return new DateTimeOffset(local, offset).ToUniversalTime();
    }

    private static WuInterval Clip(WuInterval span, DateTimeOffset from, DateTimeOffset to) =>
        new(span.From < from ? from : span.From, span.To > to ? to : span.To);

    private static IEnumerable<WuInterval> Merge(IEnumerable<WuInterval> spans)
    {
        WuInterval? current = null;
        foreach (var span in spans.Where(s => s.From < s.To).OrderBy(s => s.From))
        {
            if (current is { } c && span.From <= c.To)
            {
                current = new WuInterval(c.From, span.To > c.To ? span.To : c.To);
                continue;
            }
            if (current is { } done) yield return done;
            current = span;
        }
        if (current is { } last) yield return last;
    }

    private static IEnumerable<WuInterval> Subtract(WuInterval span, IEnumerable<WuEnvelopeSpan> blackouts)
    {
        var pieces = new List<WuInterval> { span };
        foreach (var blackout in blackouts)
        {
            pieces = [.. pieces.SelectMany(p => blackout.To <= p.From || p.To <= blackout.From
                ? [p]
                : new[] { new WuInterval(p.From, blackout.From), new WuInterval(blackout.To, p.To) }.Where(s => s.From < s.To))];
        }
        return pieces;
    }
}
