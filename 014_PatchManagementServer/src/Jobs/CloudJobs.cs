using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Models.Api;
using Patch.Management.Core.Reboot;
using Patch.Management.Core.WindowsUpdate;
using Patch.Management.EFCore.Clients.Interface;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Services.Interface;
using Patch.Management.Server.Auth;
using Patch.Management.Server.Processors;
using Patch.Management.Server.Processors.Interface;
using Patch.Management.Server.Reboot;

namespace Patch.Management.Server.Jobs;

/// <summary>
/// Authorizes this server at the cloud (<c>/authorize</c>), hands the answer's WU hints on, and
/// fetches the site's LAN keys (<c>/device/lan</c>) when the answer names another version than the
/// stored one.
/// </summary>
public sealed class AuthorizeJob(IApiWebClientService api, PollHints hints, LanKeySyncService lanKeySync, ILanKeyStore lanKeys,
    ILogger<AuthorizeJob> logger) : CloudJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct)
    {
        var answer = await api.GetAuthorization()
            ?? throw new CloudJobException("not authorized: " + (api.LastAuthorizeFailure?.Message ?? "no credentials or no answer"));
        hints.Update(answer.wu_policy_etag, answer.wu_stream_off);
        await lanKeySync.SyncIfChangedAsync(answer.lan_version, ct);
        if (answer.lan_version is { } version && lanKeys.Load(out _)?.Version != version)
            throw new CloudJobException($"the LAN keys of version {version} could not be fetched");
    }
}

/// <summary>
/// Fills the package catalogue from the cloud's packages (<c>/package</c>): each package new or
/// changed (by its time stamp) is read whole (<c>/package/{id}</c>) and stored, its files put in place;
/// a package the cloud no longer lists is removed. The catalogue then goes back to the cloud
/// (<c>/package-database</c>).
/// </summary>
public sealed class PackageSyncJob(IApiWebClientService api, IPackagesService packages, PackageFileFetcher files,
    ILogger<PackageSyncJob> logger) : CloudJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct)
    {
        // An answer without a list is no catalogue: nothing is removed on it.
        var listed = (await api.GetPackages())?.data ?? throw new CloudJobException("the cloud's package catalogue could not be read");
        var incomplete = new List<string>();
        foreach (var id in listed.Select(p => p.id).OfType<string>().Distinct())
        {
            var stored = await packages.Find(id);
            var stamp = listed.First(p => p.id == id).time_stamp;
            var package = stored is not null && stamp is not null && stored.time_stamp == stamp
                ? stored
                : (await api.GetPackageDetails(id))?.data ?? throw new CloudJobException($"package {id} could not be read");
            if (!ReferenceEquals(package, stored) && !await packages.Upsert(package))
                throw new CloudJobException($"package {id} could not be stored");
            if (!await files.FetchAsync(package, ct))
                incomplete.Add(id);
        }
        foreach (var gone in (await packages.GetAll() ?? []).Select(p => p.id).OfType<string>().Except(listed.Select(p => p.id).OfType<string>()))
            await packages.Delete(gone);
        logger.LogInformation("Package catalogue synced: {Count} package(s)", listed.Count);

        if (await api.PostPackagesToPortal(await packages.GetAll() ?? []) is null)
            throw new CloudJobException("the cloud did not take the package catalogue");
        if (incomplete.Count > 0)
            throw new CloudJobException("the files of package(s) " + string.Join(", ", incomplete) + " are not all in place");
    }
}

/// <summary>
/// Uploads the clients' package results that are not synced yet (<c>/package/{id}/status</c>, one
/// post per package). A result the cloud refuses outright (4xx) is given up on for a while
/// (<see cref="ClientHistory.UploadRetryAfterGiveUp"/>); results older than the retention are removed.
/// </summary>
public sealed class PackageStatusUploadJob(IApiWebClientService api, IClientHistoryService histories,
    ILogger<PackageStatusUploadJob> logger) : CloudJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct)
    {
        await histories.DeleteOldData();
        foreach (var package in (await histories.GetAllUnsynced()).GroupBy(h => h.packageid))
        {
            var rows = package.ToList();
            var ids = rows.Select(r => r.id).ToList();
            var answer = await api.PostPackageStatus(new StatusRequest { ClientResults = rows.Select(Result).ToList() });
            if (answer.StatusCode is >= 200 and < 300)
                await histories.UpdateSyncStatus(ids);
            else if (answer.StatusCode is >= 400 and < 500 and not (401 or 403 or 408 or 429))
                await histories.MarkUploadGivenUp(ids, "http_" + answer.StatusCode);
            else
                throw new CloudJobException($"the package results of {package.Key} were not taken ({(answer.StatusCode == 0 ? "no answer" : answer.StatusCode)})");
        }
    }

    private static ClientResult Result(ClientHistory h) => new()
    {
        Id = h.packageid,
        Hostname = h.hostname,
        PackageName = h.packagename,
        Result = h.result,
        Reason = h.reason,
        TimeStamp = h.timestamp ?? h.created_at,
        ResultId = h.result_id,
    };
}

/// <summary>Uploads the client catalogue (<c>/client-data</c>) while a change is pending since the last upload.</summary>
public sealed class ClientDataUploadJob(IServiceScopeFactory scopes, ClientDataUploadState upload, ILogger<ClientDataUploadJob> logger)
    : CloudJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct)
    {
        if (!upload.Pending)
            return;
        var version = upload.Version;
        using var scope = scopes.CreateScope();
        if (!await scope.ServiceProvider.GetRequiredService<IClientDataProcessor>().SendClientDataAsync())
            throw new CloudJobException("the cloud did not take the client catalogue");
        upload.Sent(version);
    }
}

/// <summary>Relays the queued reboot state reports (<c>/reboot-requests/states</c>); reports none of which leave the queue fail the run.</summary>
public sealed class RebootStateRelayJob(RebootStateRelay relay, RebootStateOutbox outbox, ILogger<RebootStateRelayJob> logger)
    : CloudJob(logger)
{
    protected override async Task RunAsync(CancellationToken ct)
    {
        var queued = outbox.Count;
        await relay.RunAsync(ct);
        if (queued > 0 && outbox.Count >= queued)
            throw new CloudJobException($"{outbox.Count} reboot state report(s) stay queued");
    }
}
