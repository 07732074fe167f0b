/*
 * Keeps a status per package in json/packages.json beside the assembly, loaded lazily and held in
 * memory once a read succeeds. All public members take one lock, so snapshots, resets and status
 * changes never interleave. Reset rebuilds the list from the current manifests, and SetStatus
 * changes matching entries. Both write the whole list back through AtomicFile. A failed read is
 * not cached, so later calls retry it, and nothing is written until the file has been read.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Patch.Management.Client.Processors.Interfaces;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.File;
using Patch.Management.Core.Models;
using Patch.Management.Core.Models.Api;

namespace Patch.Management.Client.Processors.Service;

public sealed class PackageActivityStore : IPackageActivityStore
{
    private readonly ILogger<PackageActivityStore> _logger;
    private readonly string _filePath;
    private List<PackageActivity>? _activities;
    private bool _readFailed;
    private readonly object _gate = new();

    public PackageActivityStore(IAssemblyPathHelper assemblyPathHelper, ILogger<PackageActivityStore> logger)
    {
        _logger = logger;
        _filePath = Path.Combine(assemblyPathHelper.GetAssemblyDirectoryPath(), "json", "packages.json");
    }

    public IReadOnlyList<PackageActivity> Snapshot()
    {
        // Callers get copies, so changing a returned item does not alter the stored status.
        lock (_gate) return Loaded().Select(Copy).ToArray();
    }

    public void Reset(IEnumerable<PackageManifest> packages)
    {
        lock (_gate)
        {
            var prior = Loaded();
            // Leaves the file untouched after a failed read, so unknown statuses are not reset.
            if (_activities == null) return;
            // Packages absent from the manifests are dropped, survivors keep their stored status,
            // and new ones start as New. E.g. manifests A and C over stored A and B give A with
            // its old status, plus C as New.
            _activities = packages.Select(p => new PackageActivity
            {
                Id = p.Id,
                Name = p.Name,
                Status = prior.FirstOrDefault(a => a.Id == p.Id)?.Status ?? PackageStatus.New
            }).ToList();
            Persist();
        }
    }

    public void SetStatus(string? packageId, PackageStatus status)
    {
        lock (_gate)
        {
            Loaded().Where(a => a.Id == packageId).ToList().ForEach(a => a.Status = status);
            // Writes only after a successful read; an id that matches nothing still rewrites the
            // file unchanged.
            if (_activities != null) Persist();
        }
    }

    private List<PackageActivity> Loaded()
    {
        if (_activities != null) return _activities;

        var read = AtomicFile.Read(_filePath, json => JsonSerializer.Deserialize<PackagesActivities>(json)?.Packages);
        if (read.Status is AtomicReadStatus.Error)
        {
            // Warns only on the first of a run of failed reads.
            if (!_readFailed)
                _logger.LogWarning("Package activity file {Path} could not be read (locked or corrupt); trying again later", _filePath);
            _readFailed = true;
            // Not cached, so the next call reads the file again.
            return [];
        }

        if (read.FromBackup)
            _logger.LogWarning("Package activity file {Path} was unreadable; restored from backup", _filePath);

        _readFailed = false;
        return _activities = read.Value ?? [];
    }

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            AtomicFile.WriteAllText(_filePath, JsonSerializer.Serialize(new PackagesActivities { Packages = _activities }));
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Persisting package activities failed - {Message}", ex.Message);
        }
    }

    private static PackageActivity Copy(PackageActivity a) => new() { Id = a.Id, Name = a.Name, Status = a.Status };
}
