using System.Text.Json;
using Patch.Management.Core.Timing;
using Patch.Management.EFCore.WindowsUpdate;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// The policy's settings for the server's WU content cache, from <c>policy.cache</c>: the daily
/// download windows on the policy's clock (<c>windows</c>, "HH:mm-HH:mm"), the megabytes a day it may
/// take over the WAN (<c>daily_budget_mb</c>), and the clock itself (<c>policy.utc_offset_source</c>:
/// utc, override with <c>policy.utc_offset_min</c>, else the server's zone). A <c>download</c> phase set
/// to false switches the cache off.
/// </summary>
public sealed class WuCachePolicy
{
    public static WuCachePolicy Empty { get; } = new();

    public bool Enabled { get; init; }
    /// <summary>Clock values (minutes after midnight); none: any time of day.</summary>
    public IReadOnlyList<(int From, int To)> Windows { get; init; } = [];
    public long? DailyBudgetMb { get; init; }
    public string? UtcOffsetSource { get; init; }
    public int? UtcOffsetMin { get; init; }
    /// <summary>Members present but malformed; they are left out.</summary>
    public IReadOnlyList<string> Problems { get; init; } = [];

    public static WuCachePolicy Parse(JsonElement? policy, JsonElement? phases)
    {
        var cache = policy is { } p ? Json.Property(p, "cache", JsonValueKind.Object) : null;
        var problems = new List<string>();
        var windows = new List<(int, int)>();
        var listed = cache is { } c && Json.Property(c, "windows", JsonValueKind.Array) is { } array ? array.EnumerateArray().ToList() : [];
        foreach (var window in listed)
        {
            if (window.ValueKind == JsonValueKind.String && TransferWindow.TryParseRange(window.GetString(), out var from, out var to))
                windows.Add((from, to));
            else problems.Add("cache.windows");
        }
        var budget = cache is { } c2 ? Json.Long(c2, "daily_budget_mb") : null;
        if (budget < 0 || (budget is null && cache is { } c3 && c3.TryGetProperty("daily_budget_mb", out _)))
        {
            problems.Add("cache.daily_budget_mb");
            budget = null;
        }
        var offset = policy is { } q ? Json.Long(q, "utc_offset_min") : null;
        if (offset is < -14 * 60 or > 14 * 60)
        {
            problems.Add("utc_offset_min");
            offset = null;
        }
        return new WuCachePolicy
        {
            Enabled = cache is not null && (phases is not { } ph || Json.Bool(ph, "download") != false),
            Windows = windows,
            DailyBudgetMb = budget,
            UtcOffsetSource = policy is { } s ? Json.String(s, "utc_offset_source") : null,
            UtcOffsetMin = (int?)offset,
            Problems = problems,
        };
    }
}

/// <summary>The cache's download windows.</summary>
public static class WuDownloadWindow
{
    /// <summary>The hours a day the cache may download: 24 without windows, null while the cache is off.</summary>
    public static double? HoursPerDay(WuCachePolicy cache)
    {
        if (!cache.Enabled) return null;
        if (cache.Windows.Count == 0) return 24;
        var minutes = cache.Windows.Sum(w => w.From == w.To ? 1440 : ((w.To - w.From) % 1440 + 1440) % 1440);
        return Math.Min(24, minutes / 60d);
    }
}

/// <summary>The cache's WAN budget.</summary>
public static class WuBudget
{
    /// <summary>The bytes the cache may still take over the WAN on <paramref name="day"/>; null without a budget.</summary>
    public static async Task<long?> RemainingAsync(IWuTransferRepository transfers, WuCachePolicy cache, DateOnly day,
        DateTimeOffset now, CancellationToken ct)
    {
        if (cache.DailyBudgetMb is not { } mb) return null;
        return mb * 1_000_000L - await transfers.SumAsync("wan", day, day, null, ct);
    }
}
