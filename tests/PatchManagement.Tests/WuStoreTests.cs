using Patch.Management.EFCore.WindowsUpdate;

namespace PatchManagement.Tests;

public sealed class WuStoreTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 10, 0, 0, TimeSpan.Zero);
    private readonly PmDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task HostInventoryKeepsTheNewestReportWithinTheHostCap()
    {
        var inventory = _db.Get<IWuHostInventoryRepository>();
        const string Facts = """{"current_build": 26100, "ubr": 2033, "arch": "amd64", "esu": {"licensed": true, "year": 2}}""";

        Assert.Equal(WuUpsertOutcome.Stored, await inventory.UpsertAsync(Host("pc1", Facts, 'a', T0), 2));
        Assert.Equal(WuUpsertOutcome.Stored, await inventory.UpsertAsync(Host("pc2", """{"current_build": 12.5}""", 'b', T0), 2));
        Assert.Equal(WuUpsertOutcome.Full, await inventory.UpsertAsync(Host("pc3", "{}", 'c', T0), 2));
        Assert.Equal(WuUpsertOutcome.Stale, await inventory.UpsertAsync(Host("pc1", "{}", 'd', T0.AddHours(-1)), 2));

        // Only a row that still has the hash that was sent is marked synced.
        Assert.Equal(1, await inventory.MarkSyncedAsync([("pc1", new string('a', 64)), ("pc2", new string('x', 64))]));
        Assert.Equal(["pc2"], (await inventory.GetUnsyncedAsync(10)).Select(h => h.hostname));
        Assert.Equal(WuUpsertOutcome.Stored, await inventory.UpsertAsync(Host("pc1", Facts, 'e', T0.AddHours(1)), 2));
        Assert.Equal(2, (await inventory.GetUnsyncedAsync(10)).Count);

        var facts = (await inventory.GetLineFactsAsync(T0)).OrderBy(f => f.hostname).ToList();
        Assert.Equal((26100, 2033, "amd64", true, 2), (facts[0].current_build, facts[0].ubr, facts[0].arch, facts[0].esu_licensed, facts[0].esu_year));
        Assert.Null(facts[1].current_build);
        Assert.Equal(["pc2"], (await inventory.GetPageAsync("pc1", 10, T0)).Select(h => h.hostname));
        Assert.Equal(1, await inventory.PurgeObservedBeforeAsync(T0.AddMinutes(1)));
    }

    [Fact]
    public async Task TransferCountersAreSealedReportedAndPurged()
    {
        var transfers = _db.Get<IWuTransferRepository>();
        var day = DateOnly.FromDateTime(T0.UtcDateTime);
        string a = new('a', 64), b = new('b', 64);
        await transfers.AddAsync(day, a, "wan", "bits", 100, T0);
        await transfers.AddAsync(day, b, "lan", "tcp-peer", 50, T0);
        await transfers.AddAsync(day, b, "lan", "tcp-peer", 0, T0);
        Assert.Equal(100, await transfers.SumAsync("wan", day, day));
        Assert.Equal(0, await transfers.SumAsync("wan", day, day, [b]));

        Assert.Equal(2, await transfers.SealAsync(10, T0));
        await transfers.AddAsync(day, a, "wan", "bits", 30, T0); // a new open bucket beside the sealed one
        var sealedRows = await transfers.GetUnsyncedAsync(10);
        Assert.Equal(2, sealedRows.Count);
        Assert.Equal(1, await transfers.MarkSyncedAsync([sealedRows[0].report_uid!.Value], T0));
        Assert.Equal(1, await transfers.DeadLetterAsync([sealedRows[1].report_uid!.Value], new string('r', 300)));
        Assert.Empty(await transfers.GetUnsyncedAsync(10));
        var stats = await transfers.GetOutboxStatsAsync();
        Assert.Equal((1, 1), (stats.Depth, stats.DeadLetters));

        await transfers.AddStatAsync(day, 1000, 50);
        await transfers.AddStatAsync(day, 1000, 50);
        Assert.Equal((2000L, 100L), await transfers.GetStatsAsync(day));

        Assert.Equal(2, await transfers.PurgeAsync(T0.AddDays(1)));
        Assert.Equal(30, await transfers.SumAsync("wan", day, day));
    }

    [Fact]
    public async Task EventsAreStoredOnceAndCountAttemptsSinceTheLastRetry()
    {
        var events = _db.Get<IWuEventRepository>();
        var first = Event("install_failed", true);
        var stored = await events.AddAsync([first, Event("retry_requested", false), Event("install_failed", true), first]);
        Assert.Equal(3, stored.Count);
        Assert.Equal([first.event_uid], await events.AddAsync([first]));
        Assert.Equal(1, await events.CountAttemptsAsync("pc1", 7));

        var pending = await events.GetPendingAsync(10);
        Assert.Equal(first.event_uid, pending[0].event_uid);
        await events.MarkSyncedAsync([first.event_uid], T0);
        await events.MarkDeadLetterAsync(pending[1].event_uid, "bad");
        Assert.Equal(1, await events.CountPendingAsync());
        Assert.Equal(2, await events.PurgeAsync(DateTimeOffset.UtcNow.AddMinutes(1)));
    }

    [Fact]
    public async Task PolicyContentAndAssignmentsAreKeptPerKey()
    {
        var policies = _db.Get<IWuPolicyRepository>();
        Assert.Null(await policies.LoadAsync());
        await policies.SaveAsync(new WuPolicy { etag = "1", json = "{}" });
        await policies.SaveAsync(new WuPolicy { etag = "2", policy_seq = 5 });
        var policy = await policies.LoadAsync();
        Assert.Equal(("2", 5L), (policy.etag, policy.policy_seq));

        var contents = _db.Get<IWuContentRepository>();
        var content = new WuContent { sha256 = new string('c', 64), file_name = "kb.msu", url = "http://mirror/kb.msu", state = "desired", release_ids = "[7]", created_at = T0, updated_at = T0 };
        await contents.SaveAsync(content);
        content.state = "verified";
        await contents.SaveAsync(content);
        Assert.Equal("verified", Assert.Single(await contents.GetAllAsync()).state);
        await contents.DeleteAsync(content.sha256);
        Assert.Null(await contents.GetAsync(content.sha256));

        var assignments = _db.Get<IWuHostAssignmentRepository>();
        await assignments.SaveAsync(new WuHostAssignment { hostname = "pc1", release_id = 1, first_assigned_at = T0, updated_at = T0 });
        await assignments.SaveAsync(new WuHostAssignment { hostname = "pc1", release_id = 1, first_assigned_at = T0.AddHours(2), updated_at = T0 });
        Assert.Equal(T0, (await assignments.GetAsync("pc1")).first_assigned_at);
        await assignments.SaveAsync(new WuHostAssignment { hostname = "pc1", release_id = 2, first_assigned_at = T0.AddHours(3), updated_at = T0 });
        Assert.Equal(T0.AddHours(3), (await assignments.GetAsync("pc1")).first_assigned_at);
        Assert.Equal(1, await assignments.PurgeAsync(T0.AddMinutes(1)));
    }

    private static WuHostInventoryRecord Host(string name, string json, char hash, DateTimeOffset observed) => new()
    {
        hostname = name, json = json, hash = new string(hash, 64), observed_at = observed, updated_at = observed, version = "1"
    };

    private static WuEventRecord Event(string type, bool attempt) => new()
    {
        event_uid = Guid.NewGuid(), hostname = "pc1", release_id = 7, event_type = type, result = "x",
        counts_attempt = attempt, logged_at = T0, json = "{}", received_at = DateTimeOffset.UtcNow
    };
}
