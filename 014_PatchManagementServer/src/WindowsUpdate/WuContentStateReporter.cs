using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Capabilities;
using Patch.Management.Core.Json;
using Patch.Management.Core.Timing;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.WindowsUpdate;
using Patch.Management.Server.Timing;

namespace Patch.Management.Server.WindowsUpdate;

/// <summary>
/// Sends the cache inventory and the sealed transfer counters to the platform.
/// Transfer counters are retired only by an acknowledgement that names each report.
/// </summary>
public sealed class WuContentStateReporter
{
    internal static readonly TimeSpan Retention = TimeSpan.FromDays(45);
    internal const int MaxSealPerRun = 5000;
    internal const int MaxBatchesPerRun = 20;

    private readonly WuDbReadyState _ready;
    private readonly WuServerState _state;
    private readonly WuClock _clock;
    private readonly IWuContentRepository _contents;
    private readonly IWuTransferRepository _transfers;
    private readonly WuContentStore _store;
    private readonly WuDownloaderStatus _status;
    private readonly ICapabilityProvider _capabilities;
    private readonly WuAgentSelfCheck? _selfCheck;
    private readonly IWuApiClient _api;
    private readonly ILogger<WuContentStateReporter> _logger;
    private readonly int _batchSize;
    private readonly Random _random;
    private DateTimeOffset? _fullAt;
    private TimeSpan _fullEvery;
    private Dictionary<string, string> _sent = new(StringComparer.Ordinal);

    public WuContentStateReporter(
        WuDbReadyState ready, WuServerState state, WuClock clock,
        IWuContentRepository contents, IWuTransferRepository transfers, WuContentStore store,
        WuDownloaderStatus status, ICapabilityProvider capabilities, IWuApiClient api,
        ILogger<WuContentStateReporter> logger, WuAgentSelfCheck? selfCheck = null)
        : this(ready, state, clock, contents, transfers, store, status, capabilities, api,
            logger, 500, selfCheck)
    {
    }

    internal WuContentStateReporter(
        WuDbReadyState ready, WuServerState state, WuClock clock,
        IWuContentRepository contents, IWuTransferRepository transfers, WuContentStore store,
        WuDownloaderStatus status, ICapabilityProvider capabilities, IWuApiClient api,
        ILogger<WuContentStateReporter> logger, int batchSize, WuAgentSelfCheck? selfCheck = null)
    {
        _ready = ready;
        _state = state;
        _clock = clock;
        _contents = contents;
        _transfers = transfers;
        _store = store;
        _status = status;
        _capabilities = capabilities;
        _api = api;
        _logger = logger;
        // A batch size outside 1..500 is pulled into range; 0 becomes 1 and 2000 becomes 500.
        _batchSize = Math.Clamp(batchSize, 1, 500);
        _random = Random.Shared;
        _selfCheck = selfCheck;
        _fullEvery = NextFullEvery();
    }

    /// <summary>The interval until the next full snapshot, spread by 10% at random so
    /// that servers do not all send theirs together.</summary>
    private TimeSpan NextFullEvery()
    {
        return Jitter.Spread(ServerTimings.WuContentStateFullInterval, 0.1, _random);
    }
    internal bool FullDue(DateTimeOffset now)
    {
        // No full snapshot has been recorded yet, so the first run is always full.
        return _fullAt is not { } at || now - at >= _fullEvery;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        if (!_ready.IsReady)
        {
            return;
        }
        if (!_capabilities.Current.Contains("wu-cache-v1"))
        {
            _logger.LogDebug("WU content-state report skipped: {Capability} is not advertised",
                "wu-cache-v1");
            return;
        }

        var policy = _state.Policy;
        if (policy is null || !policy.wu_enabled || policy.global_disabled)
        {
            _logger.LogDebug("WU content-state report skipped: WU is not enabled for this site");
            return;
        }

        var now = _clock.UtcNow;

        // Old counters are purged, then open counters are sealed into reports. A sealed
        // report keeps its report_uid, so a retry sends the same rows again.
        await _transfers.PurgeAsync(now - Retention, ct);
        // Sealing happens before fetching unsynced rows so this run already sends the counters
        // sealed now. At most MaxSealPerRun rows are sealed per run.
        await _transfers.SealAsync(MaxSealPerRun, now, ct);

        // The full file snapshot is sent once per interval; in between only the files
        // that changed or that have counters in the first batch are sent.
        var full = FullDue(now);
        var allFiles = await FilesAsync(ct);
        // Keys are hashes, so ToDictionary throws if the repository returns two rows with the same
        // sha256.
        var current = allFiles.ToDictionary(f => f.Sha256, Fingerprint, StringComparer.Ordinal);
        var firstPage = await _transfers.GetUnsyncedAsync(_batchSize, ct);
        List<WuContentFileState> files;
        if (full)
        {
            files = allFiles;
        }
        else
        {
            // Files with counters in the first batch are always included, even when unchanged, so
            // the platform gets the file alongside its transfers. A file is also included when it
            // was never sent or its fingerprint differs from the one sent last.
            var counted = firstPage.Select(t => t.sha256).ToHashSet(StringComparer.Ordinal);
            files = allFiles
                .Where(f => counted.Contains(f.Sha256) || !_sent.TryGetValue(f.Sha256, out var s) || s != current[f.Sha256])
                .ToList();
            if (files.Count == 0 && firstPage.Count == 0)
            {
                _logger.LogDebug("WU content-state report: nothing changed since the last report");
                return;
            }
        }
        var report = files;

        // A batch the platform refuses is split in halves. The older half is pushed last,
        // so it is sent first and the backlog keeps its order.
        var pending = new Stack<List<WuTransferCounter>>();
        var delivered = false;
        // This caps the posts per run, counting splits and retries, so a large or repeatedly
        // refused backlog is spread over later runs.
        for (var post = 0; post < MaxBatchesPerRun; post++)
        {
            if (pending.Count == 0)
            {
                var page = post == 0 ? firstPage : await _transfers.GetUnsyncedAsync(_batchSize, ct);
                // An empty page ends the run only after something was delivered. On the first post
                // an empty page is still sent so that a file snapshot without counters reaches the
                // platform.
                if (page.Count == 0 && delivered)
                {
                    return;
                }
                // The file snapshot on its own (a removal or a state change with no
                // transfer behind it) is still worth sending.
                pending.Push(page.ToList());
            }
            var transfers = pending.Pop();

            var result = await _api.PostContentStateAsync(new WuContentStateRequest
            {
                GeneratedAt = now,
                Server = await ServerAsync(now, ct),
                Files = files,
                Transfers = transfers.Select(Report).ToList()
            }, ct);

            if (result.Status == WuApiStatus.Ok)
            {
                var accepted = await AcceptAsync(result.Body, transfers, ct);
                // The remembered fingerprints are updated only when the batch still carried the
                // complete file list it started with. If the snapshot was dropped after a refusal,
                // files stays empty, so the platform never received them and they are sent again
                // next run.
                if (!delivered && files.Count == report.Count)
                {
                    Delivered(report, current, full, now);
                }
                // The fingerprints above are recorded even when the acknowledgement is incomplete,
                // because the inventory itself was accepted; only further counter batches are held
                // back.
                if (!accepted)
                {
                    return;
                }
                delivered = true;
                files = []; // the next batch carries the counters but not the inventory again
                // A short page with nothing left on the stack means the outbox is drained. A full
                // page may have more rows behind it, so the loop fetches again.
                if (pending.Count == 0 && transfers.Count < _batchSize)
                {
                    return;
                }
                continue;
            }
            if (result.Status != WuApiStatus.Rejected)
            {
                _logger.LogDebug("WU content-state report stopped: {Status} ({Reason})",
                    result.Status, result.Reason ?? result.HttpStatus?.ToString());
                return;
            }

            // Refused: the file snapshot is dropped first, then the batch is split. A
            // batch of one that is still refused goes to the dead-letter queue.
            var hadFiles = files.Count > 0;
            if (hadFiles)
            {
                _logger.LogWarning("The platform refused the WU content state ({Status}); sending the counters without the file snapshot", result.HttpStatus);
                // The same counters are retried without the inventory before any split, so a
                // refused snapshot costs one post rather than a split of the counters.
                files = [];
                pending.Push(transfers);
                continue;
            }
            if (transfers.Count > 1)
            {
                var half = transfers.Count / 2;
                // The later half is pushed first so the earlier half is popped and sent first. For
                // example, 7 rows split into a first batch of 3 and a second of 4.
                pending.Push(transfers.Skip(half).ToList());
                pending.Push(transfers.Take(half).ToList());
                continue;
            }
            if (transfers.Count == 1)
            {
                _logger.LogWarning("The platform refused WU transfer report {Uid} ({Status}); it is not sent again", transfers[0].report_uid, result.HttpStatus);
                // Without a dead letter a single refused row would be fetched again and refused on
                // every run. This uses one of the MaxBatchesPerRun posts, and the loop then takes
                // the next page.
                await _transfers.DeadLetterAsync([transfers[0].report_uid!.Value], "http_" + result.HttpStatus, ct);
                continue;
            }
            // An empty batch refused without files has nothing left to drop or split.
            return;
        }
    }

    /// <summary>Remembers the fingerprints of the files the platform has received. A full
    /// snapshot replaces what is remembered and starts a new interval.</summary>
    private void Delivered(List<WuContentFileState> files, Dictionary<string, string> current,
        bool full, DateTimeOffset now)
    {
        if (full)
        {
            // A full snapshot resets the map to everything current, not only the files that were
            // sent. The snapshot is limited to 500 files, so files beyond that limit are recorded
            // too.
            _sent = new Dictionary<string, string>(current, StringComparer.Ordinal);
            _fullAt = now;
            _fullEvery = NextFullEvery();
            return;
        }
        foreach (var file in files)
        {
            _sent[file.Sha256] = current[file.Sha256];
        }
        // Files no longer in the current snapshot are forgotten.
        foreach (var hash in _sent.Keys.Where(k => !current.ContainsKey(k)).ToList())
        {
            _sent.Remove(hash);
        }
    }

    /// <summary>Everything reported about a file: a change means the file must be sent
    /// again.</summary>
    private static string Fingerprint(WuContentFileState f)
    {
        // Any change in these fields makes the file count as changed. ReadyAt uses UTC ticks so
        // that an equal instant with a different offset gives the same text.
        return string.Join("|", f.State, f.BytesDone, f.BytesTotal, f.LastError, f.NoResume,
            f.ReadyAt?.UtcTicks, string.Join(',', f.ReleaseIds ?? []));
    }

    /// <summary>Marks the acknowledged reports as synced and dead-letters the rejected
    /// ones. <c>false</c> means the remaining batches must not be sent.</summary>
    private async Task<bool> AcceptAsync(string body, IReadOnlyList<WuTransferCounter> sent, CancellationToken ct)
    {
        WuContentStateResponse? response;
        try
        {
            response = JsonSerializer.Deserialize<WuContentStateResponse>(body, JsonOptions.Default);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("WU content-state response not understood: {Message}", ex.Message);
            return false;
        }
        if (response is null)
        {
            return false;
        }

        // An acknowledgement or a rejection names a report_uid. Only the UIDs sent by this
        // batch are understood: anything else cannot be attributed to this delivery.
        var sentUids = sent.Select(t => t.report_uid!.Value).ToHashSet();
        var acked = (response.AckedReports ?? [])
            .Where(sentUids.Contains)
            .ToList();
        await _transfers.MarkSyncedAsync(acked, _clock.UtcNow, ct);

        // Rejections of a specific UID identify the report and stop it being retried.
        var refused = new List<Guid>();
        foreach (var r in response.Rejected ?? [])
        {
            // A UID that is also acknowledged stays synced and is not dead-lettered. A rejection
            // naming something other than a sent report is only logged, since it is taken to
            // concern a file.
            if (Guid.TryParse(r.Uid, out var uid) && sentUids.Contains(uid) && !acked.Contains(uid))
            {
                refused.Add(uid);
                _logger.LogWarning(
                    "The platform rejected WU transfer report {Uid}: {Code} ({Field}); it is not sent again",
                    uid, r.Code, r.Field);
            }
            else
            {
                _logger.LogWarning("The platform rejected WU content {Uid}: {Code} ({Field})", r.Uid, r.Code, r.Field);
            }
        }
        var codes = (response.Rejected ?? [])
            .Where(r => Guid.TryParse(r.Uid, out _))
            .GroupBy(r => Guid.Parse(r.Uid!)) // the platform may send the same UID more than once
            .ToDictionary(g => g.Key, g => g.First().Code ?? "rejected");
        foreach (var group in refused.Distinct().GroupBy(u => codes[u]))
        {
            await _transfers.DeadLetterAsync(group.ToList(), group.Key, ct);
        }
        // The run continues only when every sent report was either acknowledged or refused.
        // Distinct matters because the platform may repeat a UID in its rejections, and counting
        // duplicates could make an incomplete answer look complete.
        return acked.Count + refused.Distinct().Count() == sent.Count; // otherwise the platform did not account for the report
    }

    private async Task<List<WuContentFileState>> FilesAsync(CancellationToken ct)
    {
        var rows = await _contents.GetAllAsync(ct);

        // The snapshot holds at most the 500 most recently changed files, in hash order.
        return rows
            .OrderByDescending(r => r.updated_at)
            .Take(500)
            .OrderBy(r => r.sha256, StringComparer.Ordinal)
            .Select(r => new WuContentFileState
            {
                Sha256 = r.sha256,
                State = r.state,
                BytesDone = r.bytes_done,
                BytesTotal = r.size_bytes,
                LastError = r.last_error,
                ReleaseIds = WuContentPlanner.ReleaseIds(r).ToList(),
                NoResume = r.no_resume,
                ReadyAt = r.state == "ready" ? r.completed_at : null
            })
            .ToList();
    }

    private async Task<WuContentServerState> ServerAsync(DateTimeOffset now, CancellationToken ct)
    {
        var cache = _state.Document?.Cache ?? WuCachePolicy.Empty;
        var day = _clock.Day(cache, now);
        var outbox = await _transfers.GetOutboxStatsAsync(ct);
        // The window is the clock's current day plus the six days before it, seven days in all.
        var (wanBytes, activeMs) = await _transfers.GetStatsAsync(day.AddDays(-6), ct);
        var remaining = await WuBudget.RemainingAsync(_transfers, cache, day, now, ct);

        return new WuContentServerState
        {
            InstanceId = _state.Policy?.server_instance_id ?? Guid.Empty,
            UtcOffsetMinutes = (int)_clock.UtcOffset(cache, now).TotalMinutes,
            ClockOffsetSeconds = _state.Policy?.cloud_offset_s,
            FreeStoreBytes = _store.Io.FreeBytes(_store.Folder),
            EffectiveKbps7d = activeMs > 0 ? (int)Math.Min(int.MaxValue, wanBytes * 8 / activeMs) : null,
            WindowHoursPerDay = WuDownloadWindow.HoursPerDay(cache),
            RemainingBudgetMb = remaining is null ? null : Math.Max(0L, remaining.Value) / 1_000_000L,
            Egress = _status.Egress,
            EgressError = _status.EgressError,
            OutboxDepth = outbox.Depth,
            OldestUnsyncedSeconds = outbox.OldestUnsyncedAt is { } oldest
                ? (long)Math.Max(0, (now - oldest).TotalSeconds) : null,
            DeadLetterCount = outbox.DeadLetters,
            WuDbReady = _ready.IsReady && !_ready.Failed,
            CapabilitySuppressedReason = _capabilities.SuppressedReason("wu-inventory-v1"),
            AgentIntegrity = _selfCheck?.Integrity
        };
    }

    private static WuTransferReport Report(WuTransferCounter row)
    {
        return new WuTransferReport
        {
            ReportUid = row.report_uid!.Value, // sealed rows always have one
            Day = row.day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Sha256 = row.sha256,
            Direction = row.direction,
            Bearer = row.bearer,
            Bytes = row.bytes
        };
    }
}
