/*
 * Converts package records between the repository's Packages rows and the API's
 * PackageDetailsData. The read methods fetch rows from IPackagesRepository, split the comma-joined
 * download_urls, and deserialize each JSON text column with JsonOptions.Default. Every mapped
 * result is then passed through PortalEditArtefacts.Remove before it is returned. Save and Upsert
 * call the same removal first and log the count it returns, then serialize the nested objects back
 * into JSON strings and pass a Packages object to the repository. Delete forwards to the
 * repository and logs any exception instead of rethrowing it.
 */
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Models.Api.PackageDetails;
using System.Text.Json;
using Command = Patch.Management.Core.Models.Api.Command;
using Patch.Management.Core.Json;
using Patch.Management.Core.Models.Api;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Repositories.Interface;
using Patch.Management.EFCore.Services.Interface;
using Details = Patch.Management.Core.Models.Api.PackageDetails.Details;

namespace Patch.Management.EFCore.Services;

// Inside the namespace, so the alias is found before the namespace Patch.Management.EFCore.Clients.
using Clients = Patch.Management.Core.Models.Api.Clients;

/// <summary>
/// Holds no state of its own beyond the injected repository and logger, so all persistence and
/// querying is done by the repository.
/// </summary>
public class PackagesService : IPackagesService
{
    /// <summary>
    /// Every read and write goes through this repository; the service itself only maps between
    /// shapes.
    /// </summary>
    private readonly IPackagesRepository _packagesRepository;
    /// <summary>
    /// Used for the debug line about pruned archive entries in Save and Upsert and for the error
    /// line in Delete.
    /// </summary>
    private readonly ILogger<PackagesService> _logger;

    public PackagesService(IPackagesRepository packagesRepository,
        ILogger<PackagesService> logger)
    {
        _packagesRepository = packagesRepository;
        _logger = logger;
    }

    /// <summary>
    /// Looks a package up by its string id; a null from the repository is passed straight through
    /// as null rather than thrown.
    /// </summary>
    public async Task<PackageDetailsData?> Find(string packageid)
    {
        // The mapping below assumes every JSON column holds a non-null string, because
        // JsonSerializer.Deserialize throws ArgumentNullException on a null input.
        var result = await _packagesRepository.Find(packageid);
        // Each trailing ! only silences the nullable annotation: a column holding the JSON text
        // null still yields a null property. download_urls "a,b" becomes ["a","b"], while an empty
        // or null column becomes null rather than an empty array.
        return result is null ? null : WithoutEditArtefacts(new PackageDetailsData
        {
            name = result.name,
            id = result.package_id,
            version = result.version,
            package_type = result.package_type,
            download_url = result.download_url,
            download_urls = string.IsNullOrEmpty(result.download_urls) ? null : result.download_urls.Split(','),
            download_password = result.download_password,
            download_username = result.download_username,
            details = JsonSerializer.Deserialize<Details>(result.details, JsonOptions.Default)!,
            archive_contents = JsonSerializer.Deserialize<List<ArchiveContent>>(result.archive_contents, JsonOptions.Default)!,
            install_steps = JsonSerializer.Deserialize<List<Command>>(result.install_steps, JsonOptions.Default)!,
            remove_steps = JsonSerializer.Deserialize<List<Command>>(result.remove_steps, JsonOptions.Default)!,
            update_steps = JsonSerializer.Deserialize<List<Command>>(result.update_steps, JsonOptions.Default)!,
            clients = JsonSerializer.Deserialize<Clients>(result.clients, JsonOptions.Default)!,
            origin = result.origin,
            active = result.is_active,
            created_at = result.created_at,
            time_stamp = result.time_stamp
        });
    }

    /// <summary>
    /// Same mapping as the string overload, but the row is found through the repository's int
    /// overload; the returned id is still the row's package_id.
    /// </summary>
    public async Task<PackageDetailsData?> Find(int id)
    {
        // A missing row returns null; the JSON and split handling below is identical to the string
        // overload, so a change to one mapping must be copied to all five readers.
        var result = await _packagesRepository.Find(id);
        return result is null ? null : WithoutEditArtefacts(new PackageDetailsData
        {
            name = result.name,
            id = result.package_id,
            version = result.version,
            package_type = result.package_type,
            download_url = result.download_url,
            download_urls = string.IsNullOrEmpty(result.download_urls) ? null : result.download_urls.Split(','),
            download_password = result.download_password,
            download_username = result.download_username,
            details = JsonSerializer.Deserialize<Details>(result.details, JsonOptions.Default)!,
            archive_contents = JsonSerializer.Deserialize<List<ArchiveContent>>(result.archive_contents, JsonOptions.Default)!,
            install_steps = JsonSerializer.Deserialize<List<Command>>(result.install_steps, JsonOptions.Default)!,
            remove_steps = JsonSerializer.Deserialize<List<Command>>(result.remove_steps, JsonOptions.Default)!,
            update_steps = JsonSerializer.Deserialize<List<Command>>(result.update_steps, JsonOptions.Default)!,
            clients = JsonSerializer.Deserialize<Clients>(result.clients, JsonOptions.Default)!,
            origin = result.origin,
            active = result.is_active,
            created_at = result.created_at,
            time_stamp = result.time_stamp
        });
    }

    /// <summary>
    /// Returns every row, mapped one by one; if the repository returns null the caller gets null,
    /// not an empty list.
    /// </summary>
    public async Task<List<PackageDetailsData>> GetAll()
    {
        var result = await _packagesRepository.GetAll();
        // ToList forces the Select at once, so any deserialization error in any row surfaces here
        // and no partial list is returned.
        return result is null ? null : result.Select(x => WithoutEditArtefacts(new PackageDetailsData
        {
            name = x.name,
            id = x.package_id,
            version = x.version,
            package_type = x.package_type,
            download_url = x.download_url,
            download_urls = string.IsNullOrEmpty(x.download_urls) ? null : x.download_urls.Split(','),
            download_password = x.download_password,
            download_username = x.download_username,
            details = JsonSerializer.Deserialize<Details>(x.details, JsonOptions.Default)!,
            archive_contents = JsonSerializer.Deserialize<List<ArchiveContent>>(x.archive_contents, JsonOptions.Default)!,
            install_steps = JsonSerializer.Deserialize<List<Command>>(x.install_steps, JsonOptions.Default)!,
            remove_steps = JsonSerializer.Deserialize<List<Command>>(x.remove_steps, JsonOptions.Default)!,
            update_steps = JsonSerializer.Deserialize<List<Command>>(x.update_steps, JsonOptions.Default)!,
            clients = JsonSerializer.Deserialize<Clients>(x.clients, JsonOptions.Default)!,
            origin = x.origin,
            active = x.is_active,
            created_at = x.created_at,
            time_stamp = x.time_stamp
        })).ToList();
    }

    /// <summary>
    /// Which rows count as active is decided by the repository's GetAllActive; the mapping matches
    /// GetAll exactly.
    /// </summary>
    public async Task<List<PackageDetailsData>> GetAllActive()
    {
        var result = await _packagesRepository.GetAllActive();
        // Each element is pruned by WithoutEditArtefacts just like single reads, so list and
        // single lookups return the same shape for a package.
        return result is null ? null : result.Select(x => WithoutEditArtefacts(new PackageDetailsData
        {
            name = x.name,
            id = x.package_id,
            version = x.version,
            package_type = x.package_type,
            download_url = x.download_url,
            download_urls = string.IsNullOrEmpty(x.download_urls) ? null : x.download_urls.Split(','),
            download_password = x.download_password,
            download_username = x.download_username,
            details = JsonSerializer.Deserialize<Details>(x.details, JsonOptions.Default)!,
            archive_contents = JsonSerializer.Deserialize<List<ArchiveContent>>(x.archive_contents, JsonOptions.Default)!,
            install_steps = JsonSerializer.Deserialize<List<Command>>(x.install_steps, JsonOptions.Default)!,
            remove_steps = JsonSerializer.Deserialize<List<Command>>(x.remove_steps, JsonOptions.Default)!,
            update_steps = JsonSerializer.Deserialize<List<Command>>(x.update_steps, JsonOptions.Default)!,
            clients = JsonSerializer.Deserialize<Clients>(x.clients, JsonOptions.Default)!,
            origin = x.origin,
            active = x.is_active,
            created_at = x.created_at,
            time_stamp = x.time_stamp
        })).ToList();
    }

    /// <summary>
    /// The choice of the latest package is made by the repository; this method only maps the single
    /// row it returns or passes on null.
    /// </summary>
    public async Task<PackageDetailsData?> GetLatest()
    {
        var result = await _packagesRepository.GetLatest();
        return result is null ? null : WithoutEditArtefacts(new PackageDetailsData
        {
            name = result.name,
            id = result.package_id,
            version = result.version,
            package_type = result.package_type,
            download_url = result.download_url,
            download_urls = string.IsNullOrEmpty(result.download_urls) ? null : result.download_urls.Split(','),
            download_password = result.download_password,
            download_username = result.download_username,
            details = JsonSerializer.Deserialize<Details>(result.details, JsonOptions.Default)!,
            archive_contents = JsonSerializer.Deserialize<List<ArchiveContent>>(result.archive_contents, JsonOptions.Default)!,
            install_steps = JsonSerializer.Deserialize<List<Command>>(result.install_steps, JsonOptions.Default)!,
            remove_steps = JsonSerializer.Deserialize<List<Command>>(result.remove_steps, JsonOptions.Default)!,
            update_steps = JsonSerializer.Deserialize<List<Command>>(result.update_steps, JsonOptions.Default)!,
            clients = JsonSerializer.Deserialize<Clients>(result.clients, JsonOptions.Default)!,
            origin = result.origin,
            active = result.is_active,
            created_at = result.created_at,
            time_stamp = result.time_stamp
        });
    }

    /// <summary>
    /// Inserts a package through the repository and returns the repository's success flag.
    /// </summary>
    public async Task<bool> Save(PackageDetailsData packageDetailsData)
    {
        // The pruning runs before the mapping so that whatever it changes on packageDetailsData is
        // what gets serialized and stored.
        var removedDuplicates = PortalEditArtefacts.Remove(packageDetailsData);
        if (removedDuplicates > 0)
        {
            // Only logged when something was removed; the count goes in as a structured parameter
            // next to the package id.
            _logger.LogDebug(
                "Package {PackageId}: ignored {Count} archive " +
                "entr(y/ies) with an empty download URL that repeat a " +
                "listed file (portal edit form)",
                packageDetailsData.id, removedDuplicates);
        }

        // Inverse of the read mapping. download_urls ["a","b"] is joined to "a,b", and an empty
        // array becomes "" which reads back as null. A URL containing a comma would come back as
        // two entries. created_at is left unset here, while time_stamp is copied from the input.
        var package = new Packages
        {
            name = packageDetailsData.name,
            package_id = packageDetailsData.id,
            package_type = packageDetailsData.package_type,
            version = packageDetailsData.version,
            download_url = packageDetailsData.download_url,
            download_urls = packageDetailsData.download_urls is null ? null : String.Join(",", packageDetailsData.download_urls),
            download_password = packageDetailsData.download_password,
            download_username = packageDetailsData.download_username,
            details = JsonSerializer.Serialize(packageDetailsData.details, JsonOptions.Default),
            archive_contents = JsonSerializer.Serialize(packageDetailsData.archive_contents, JsonOptions.Default),
            install_steps = JsonSerializer.Serialize(packageDetailsData.install_steps, JsonOptions.Default),
            update_steps = JsonSerializer.Serialize(packageDetailsData.update_steps, JsonOptions.Default),
            remove_steps = JsonSerializer.Serialize(packageDetailsData.remove_steps, JsonOptions.Default),
            clients = JsonSerializer.Serialize(packageDetailsData.clients, JsonOptions.Default),
            origin = packageDetailsData.origin,
            is_active = packageDetailsData.active,
            time_stamp = packageDetailsData.time_stamp
        };
        // The result reflects only what the repository reports; no exception handling is done
        // here, unlike Delete.
        return await _packagesRepository.Save(package);
    }

    /// <summary>
    /// Same steps as Save, with the final call going to the repository's Upsert instead of Save.
    /// </summary>
    public async Task<bool> Upsert(PackageDetailsData packageDetailsData)
    {
        // Pruning again precedes mapping, so the stored archive_contents matches what reads return
        // after their own pruning.
        var removedDuplicates =
            PortalEditArtefacts.Remove(packageDetailsData);
        if (removedDuplicates > 0)
        {
            _logger.LogDebug(
                "Package {PackageId}: ignored {Count} archive " +
                "entr(y/ies) with an empty download URL that repeat a " +
                "listed file (portal edit form)",
                packageDetailsData.id, removedDuplicates);
        }

        // Must stay field for field in step with the Save mapping and with the read mappings, or
        // round trips will lose or alter data.
        var package = new Packages
        {
            name = packageDetailsData.name,
            package_id = packageDetailsData.id,
            package_type = packageDetailsData.package_type,
            version = packageDetailsData.version,
            download_url = packageDetailsData.download_url,
            download_urls = packageDetailsData.download_urls is null ? null : String.Join(",", packageDetailsData.download_urls),
            download_password = packageDetailsData.download_password,
            download_username = packageDetailsData.download_username,
            details = JsonSerializer.Serialize(packageDetailsData.details, JsonOptions.Default),
            archive_contents = JsonSerializer.Serialize(packageDetailsData.archive_contents, JsonOptions.Default),
            install_steps = JsonSerializer.Serialize(packageDetailsData.install_steps, JsonOptions.Default),
            update_steps = JsonSerializer.Serialize(packageDetailsData.update_steps, JsonOptions.Default),
            remove_steps = JsonSerializer.Serialize(packageDetailsData.remove_steps, JsonOptions.Default),
            clients = JsonSerializer.Serialize(packageDetailsData.clients, JsonOptions.Default),
            origin = packageDetailsData.origin,
            is_active = packageDetailsData.active,
            time_stamp = packageDetailsData.time_stamp
        };
        // The only difference from Save; insert-or-update behaviour lives in the repository.
        return await _packagesRepository.Upsert(package);
    }

    /// <summary>
    /// Lets the read paths call PortalEditArtefacts.Remove inside an expression or a Select lambda.
    /// It returns the same instance, so any effect of Remove has to be made on that object itself.
    /// </summary>
    private static PackageDetailsData WithoutEditArtefacts(
        PackageDetailsData data)
    {
        // The count Remove returns is discarded on reads; only the writes log it.
        PortalEditArtefacts.Remove(data);
        return data;
    }

    /// <summary>
    /// Deletes by string package id and never throws to the caller, so a failed delete is visible
    /// only in the error log.
    /// </summary>
    public async Task Delete(string packageId)
    {
        // Any exception from the repository is caught here, whatever its type.
        try
        {
            await _packagesRepository.Delete(packageId);
        }
        catch (Exception ex)
        {
            // The message is built by string concatenation from the package id and the exception
            // message.
            _logger.LogError(
                "PackagesService Delete failed for " + packageId + ": " +
                ex.Message);
        }
    }
}
