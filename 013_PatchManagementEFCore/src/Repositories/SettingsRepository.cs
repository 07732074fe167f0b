/*
 * Supplies the settings row and creates it with default intervals the first time it is read.
 * GetSettings takes the lowest-Id row. When none exists, it builds defaults using
 * PmEndpoints.ApiBase, persists them through AddorUpdateSettings and returns them. Each method
 * uses its own scope.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

using Patch.Management.Core;
using Patch.Management.EFCore.Context;
using Patch.Management.EFCore.Models;
using Patch.Management.EFCore.Repositories.Interface;

namespace Patch.Management.EFCore.Repositories;

public class SettingsRepository : ISettingsRepository
{
  private static string ApiBaseUrl => PmEndpoints.ApiBase;

  private readonly IServiceProvider _serviceProvider;

  public SettingsRepository(IServiceProvider serviceProvider)
  {
    _serviceProvider = serviceProvider;
  }

  public async Task<Settings?> GetSettings()
  {
    using (var scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();

      // Ordering by Id makes the choice deterministic if several rows exist.
      var setting = await context.Settings.AsNoTracking().OrderBy(s => s.Id).FirstOrDefaultAsync();

      if (setting != null) return setting;

      setting = new Settings()
      {
        PortITapiDomain = ApiBaseUrl,
        SyncFilesJobsInterval = 43200, // 12 Hours
        SyncApiPackageInterval = 3600, // 1 hour
        SyncCredentialsInterval = 1200, // 20 min
        SyncJsonManifestPackageInterval = 180, // 3 min
        SettingsGetInterval = 720, // 12 min
        SettingsSyncInterval = 86400, // 24 Hours 
        SyncClientDataInterval = 604800 // 7 days
      };

      // Id is still 0 here, so Update marks the entity Added and it is inserted with a
      // database-generated key.
      await AddorUpdateSettings(setting);
      return setting;
    }
  }

  public async Task AddorUpdateSettings(Settings settings)
  {
    using (var scope = _serviceProvider.CreateScope())
    {
      var context = scope.ServiceProvider.GetRequiredService<PatchManagementContext>();
      //Must be called to ensure that EF does not think you're inserting a new setting.
      context.Update(settings);
      // On insert, EF writes the generated Id back to the passed object, so the caller's instance
      // carries its key.
      await context.SaveChangesAsync();

      //Detach entity
      context.Entry(settings).State = EntityState.Detached;
    }
  }
}
