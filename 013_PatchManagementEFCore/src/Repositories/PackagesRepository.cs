/*
 * Data access for Packages entities. Each method creates its own DI scope and resolves a fresh
 * PatchManagementContext, so the repository can live long while every call uses a short-lived
 * context. Reads use AsNoTracking and return detached entities. Writes catch exceptions and log
 * them instead of throwing: Save and Upsert report failure as false, and Delete gives no signal.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Patch.Management.EFCore.Context;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Repositories.Interface;

namespace Patch.Management.EFCore.Repositories;

public class PackagesRepository : IPackagesRepository
{
  /// <summary>
  /// A scope is created per call instead of holding one context, because a DbContext must not be
  /// shared across concurrent operations.
  /// </summary>
  private readonly IServiceProvider _serviceProvider;
  private readonly ILogger<PackagesRepository> _logger;

  public PackagesRepository(IServiceProvider serviceProvider, ILogger<PackagesRepository> logger)
  {
    _serviceProvider = serviceProvider;
    _logger = logger;
  }

  public async Task<Packages?> Find(int id)
  {
    using (IServiceScope scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
      // Does not filter on is_deleted, so soft-deleted rows are still returned; gives null when no
      // row matches.
      return await context.Packages.AsNoTracking().Where(a => a.id.Equals(id)).FirstOrDefaultAsync();
    }
  }

  public async Task<Packages?> Find(string packageId)
  {
    using (IServiceScope scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
      // Takes the first row with this package_id with no ordering and no is_deleted filter.
      return await context.Packages.AsNoTracking().Where(a => a.package_id.Equals(packageId)).FirstOrDefaultAsync();
    }
  }

  public async Task<List<Packages>> GetAll()
  {
    using (IServiceScope scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
      // Excludes soft-deleted rows but keeps inactive ones; GetAllActive also requires is_active.
      return await context.Packages
          .Where(a => a.is_deleted == false)
          .AsNoTracking()
          .ToListAsync();
    }
  }

  public async Task<List<Packages>> GetAllActive()
  {
    using (IServiceScope scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
      return await context.Packages
          .Where(a => a.is_active == true && a.is_deleted == false)
          .AsNoTracking()
          .ToListAsync();
    }
  }

  public async Task<Packages?> GetLatest()
  {
    using (IServiceScope scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
      // Returns the row with the newest updated_at, whatever its is_deleted or is_active state;
      // gives null on an empty table.
      return await context.Packages
          .AsNoTracking()
          .OrderByDescending(a => a.updated_at)
          .FirstOrDefaultAsync();
    }
  }

  public async Task<bool> Save(Packages packages)
  {
    try
    {
      using (IServiceScope scope = _serviceProvider.CreateScope())
      {
        var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
        // Always adds a new row without looking up package_id, unlike Upsert.
        await context.AddAsync(packages);
        await context.SaveChangesAsync();
        return true;
      }
    }
    catch (Exception ex)
    {
      _logger.LogError("Packages Save failed: " + ex.Message, Array.Empty<object>());
      return false;
    }
  }

  public async Task<bool> Upsert(Packages packages)
  {
    try
    {
      using (IServiceScope scope = _serviceProvider.CreateScope())
      {
        var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
        // updated_at is stamped before the lookup so both the insert and the update paths store
        // the current time.
        packages.updated_at = DateTime.UtcNow;

        // This query is tracked, so SetValues below edits this instance and SaveChangesAsync
        // issues an UPDATE.
        var existing = await context.Packages.FirstOrDefaultAsync(p => p.package_id == packages.package_id);
        if (existing == null)
        {
          packages.created_at = DateTime.UtcNow;
          await context.Packages.AddAsync(packages);
        }
        else
        {
          // Copying the stored id and created_at onto the incoming object stops SetValues from
          // overwriting the key and creation time with the caller's values, such as a default id.
          packages.id = existing.id;
          packages.created_at = existing.created_at;
          context.Entry(existing).CurrentValues.SetValues(packages);
        }

        await context.SaveChangesAsync();
        return true;
      }
    }
    catch (Exception ex)
    {
      _logger.LogError("Packages Upsert failed for " + packages.package_id + ": " + ex.Message, Array.Empty<object>());
      return false;
    }
  }

  public async Task Delete(string packageId)
  {
    try
    {
      using (IServiceScope scope = _serviceProvider.CreateScope())
      {
        var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
        // Issues a direct DELETE without loading entities, removing every row with this package_id
        // outright rather than setting is_deleted; no SaveChangesAsync call is needed.
        await context.Packages.Where(a => a.package_id == packageId).ExecuteDeleteAsync();
      }
    }
    catch (Exception ex)
    {
      // The failure is only logged, so callers cannot tell the delete did not happen.
      _logger.LogError("Packages Delete failed for " + packageId + ": " + ex.Message, Array.Empty<object>());
    }
  }
}
