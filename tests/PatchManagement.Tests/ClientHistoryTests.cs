using Microsoft.Extensions.Logging.Abstractions;
using Patch.Management.Core.Enums;
using Patch.Management.Core.Models.Api;
using Patch.Management.EFCore.Repositories;
using Patch.Management.EFCore.Services;

namespace PatchManagement.Tests;

public sealed class ClientHistoryTests : IDisposable
{
    private readonly PmDatabase _db = new();
    private readonly Clock _clock = new() { Now = DateTimeOffset.UtcNow };
    private readonly ClientHistoryService _service;

    public ClientHistoryTests() => _service = new ClientHistoryService(
        new ClientHistoryRepository(_db.Services, NullLogger<ClientHistoryRepository>.Instance, _clock),
        NullLogger<ClientHistoryService>.Instance);

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task ResultIsStoredOnceThenGivenUpAndAcknowledged()
    {
        var result = new ClientResult
        {
            Id = "7-zip", Hostname = "PC01", PackageName = "7-Zip", Result = StatusResult.Fail, Reason = "msiexec exit 1603",
            TimeStamp = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc), ResultId = Guid.NewGuid()
        };
        Assert.True(await _service.Save(result));
        Assert.True(await _service.Save(result)); // the resent copy is dropped

        var row = Assert.Single(await _service.GetAllUnsynced());
        Assert.Equal(StatusResult.Fail, row.result);
        Assert.Equal(result.ResultId, row.result_id);
        Assert.Equal(result.TimeStamp, row.timestamp);

        await _service.MarkUploadGivenUp([row.id], "422");
        Assert.Empty(await _service.GetAllUnsynced());
        _clock.Now += TimeSpan.FromDays(1) + TimeSpan.FromMinutes(1);
        Assert.Equal("422", Assert.Single(await _service.GetAllUnsynced()).upload_error);

        await _service.UpdateSyncStatus([row.id]);
        Assert.Empty(await _service.GetAllUnsynced());
        var synced = await _service.Find(row.id);
        Assert.True(synced.is_synced);
        Assert.Null(synced.upload_given_up_at);
    }

    [Fact]
    public async Task RowsOlderThanFourteenDaysAreDeleted()
    {
        var result = new ClientResult { Id = "p", Hostname = "PC02", TimeStamp = DateTime.UtcNow };
        await _service.Save(result);
        await _service.Save(new ClientResult { Id = "q", Hostname = "PC02", TimeStamp = DateTime.UtcNow });
        _db.Query<int>("""UPDATE "ClientHistories" SET created_at = now() - interval '15 days' WHERE packageid = 'p' RETURNING id""");

        await _service.DeleteOldData();

        Assert.Equal("q", Assert.Single(await _service.GetAll()).packageid);
    }

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; }
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
