using Patch.Management.Core;
using Patch.Management.Core.Models.Clientdata;
using Patch.Management.EFCore.Repositories;

namespace PatchManagement.Tests;

public sealed class SettingsAndClientDataTests : IDisposable
{
    private readonly PmDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task SettingsStartFromTheDefaultsAndKeepTheirChanges()
    {
        var repository = new SettingsRepository(_db.Services);

        var settings = await repository.GetSettings();
        Assert.Equal(43200, settings.SyncFilesJobsInterval);
        Assert.Equal(PmEndpoints.ApiBase, settings.PortITapiDomain);

        settings.SyncClientDataInterval = 3600;
        await repository.AddorUpdateSettings(settings);
        var again = await repository.GetSettings();
        Assert.Equal(settings.Id, again.Id);
        Assert.Equal(3600, again.SyncClientDataInterval);
        Assert.Single(_db.Query<int>("""SELECT "Id" FROM "Settings" """));
    }

    [Fact]
    public async Task ClientsAreFoundByHostnameAndRetired()
    {
        var repository = new ClientdataRepository(_db.Services);
        await repository.AddorUpdateClientData(new ClientData { Hostname = "PC01", Os = "Windows 11", FirstSeenDate = DateTime.UtcNow });
        await repository.AddorUpdateClientData(new ClientData { Hostname = "PC01" });
        await repository.AddorUpdateClientData(new ClientData { Hostname = " " });
        await repository.AddorUpdateClientData(new ClientData { Hostname = "PC02", LastSeenDate = DateTime.UtcNow.AddDays(-15) });

        // The first PC01 stays; its repeat and the blank hostname go.
        await repository.RemoveDuplicateAndEmptyHostnames();
        Assert.Equal(["PC01", "PC02"], (await repository.GetClientDatas()).OrderBy(c => c.Id).Select(c => c.Hostname));

        await repository.UpdateLastSeenDate(new ClientData { Hostname = "pc01" });
        var pc01 = await repository.GetClientDataByHostName("PC01");
        Assert.Equal("Windows 11", pc01.Os);
        Assert.Equal("pc01", pc01.Hostname);
        Assert.True(pc01.LastSeenDate > DateTime.UtcNow.AddMinutes(-1));

        await repository.CheckNodeRetention();
        Assert.Null(await repository.GetClientDataByHostName("PC02"));

        await repository.RemoveClientDataByHostName("PC01");
        Assert.Empty(await repository.GetClientDatas());
    }
}
