/*
 * Reads and writes ESET update manifests held in EsetManifestContext, with each method creating
 * its own scope and context. GetUpdateManifests returns the updates with their file entries
 * loaded, GetLatestVersionNumber reports the highest stored version, and AddorUpdateEsetUpdate
 * saves one update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Guardian.EfCore.Context;
using static Guardian.EfCore.Models.Eset.EsetUpdateManifest;
using Guardian.EfCore.Repositories.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Guardian.EfCore.Repositories
{
    public class EsetManifestRepository(IServiceScopeFactory scopeFactory) : IEsetManifestRepository
    {
        private readonly IServiceScopeFactory _scopeFactory = scopeFactory;

        /// <summary>
        /// Gets the ESET manifest list
        /// </summary>
        public async Task<List<EsetUpdate>> GetUpdateManifests()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            EsetManifestContext context = scope.ServiceProvider.GetRequiredService<EsetManifestContext>();
            // Include(x => x.files) appears twice because each ThenInclude chain loads one branch:
            // first files.x64, then files.x86.
            return await context.EsetUpdates.Include(x => x.files).ThenInclude(x => x.x64).Include(x => x.files).ThenInclude(x => x.x86).ToListAsync();
        }

        /// <summary>
        /// Gets the greatest <see cref="EsetUpdate.version"/> from the Database
        /// </summary>
        /// <returns></returns>
        public long? GetLatestVersionNumber()
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            EsetManifestContext context = scope.ServiceProvider.GetRequiredService<EsetManifestContext>();
            long? version = null;
            // Enumerates every EsetUpdate row into memory and finds the maximum on the client; an
            // empty table leaves version null.
            foreach (var item in context.EsetUpdates)
            {
                // The first row seeds version, and later rows replace it only when larger; for
                // versions 5, 9, 7 the value goes 5, then 9, then stays 9.
                version ??= item.version;

                if (item.version > version)
                {
                    version = item.version;
                }
            }
            return version;
        }

        /// <summary>
        /// Add or update an <see cref="EsetUpdate"/> in the database
        /// </summary>
        /// <param name="esetUpdate"></param>
        public async Task AddorUpdateEsetUpdate(EsetUpdate esetUpdate)
        {
            using IServiceScope scope = _scopeFactory.CreateScope();
            EsetManifestContext context = scope.ServiceProvider.GetRequiredService<EsetManifestContext>();
            // Update stages the whole graph reachable from esetUpdate by key; SaveChangesAsync
            // writes it, and then the root entry is detached.
            _ = context.Update(esetUpdate);
            _ = await context.SaveChangesAsync();
            _ = context.Entry(esetUpdate).State = EntityState.Detached;
        }
    }
}
