using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Patch.Management.EFCore.WindowsUpdate
{
    /// <summary>
    /// The content-cache surface the cache agent targets: one <see cref="WuContent"/> row per payload,
    /// keyed by its SHA-256 (<c>WuContent.sha256</c>).  Lets an orchestrator enumerate the cache, see
    /// what a given payload's state is, and drop an entry whose backing file has gone missing.
    /// </summary>
    public sealed class WuContentRepository : IWuContentRepository
    {
        private readonly IServiceProvider _services;

        public WuContentRepository(IServiceProvider services) => _services = services;

        /// <inheritdoc />
        public async Task<IReadOnlyList<WuContent>> GetAllAsync(CancellationToken ct = default)
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
            // Sorting by sha256 keeps the listing order stable between calls. An empty cache
            // yields an empty list.
            return await db.Contents.AsNoTracking().OrderBy(c => c.sha256).ToListAsync(ct);
        }

        /// <inheritdoc />
        public async Task<WuContent?> GetAsync(string sha256, CancellationToken ct = default)
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
            return await db.Contents.AsNoTracking().SingleOrDefaultAsync(c => c.sha256 == sha256, ct);
        }

        /// <inheritdoc />
        public async Task SaveAsync(WuContent content, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(content);
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();

            // Key is sha256 — an existing row for it is replaced, never duplicated.
            var sha = content.sha256;
            // Update marks every property as modified, so all columns of the stored row are
            // overwritten from this object. Add inserts a new row.
            if (await db.Contents.AnyAsync(c => c.sha256 == sha, ct))
                db.Contents.Update(content);
            else
                db.Contents.Add(content);

            await db.SaveChangesAsync(ct);
        }

        /// <inheritdoc />
        public async Task DeleteAsync(string sha256, CancellationToken ct = default)
        {
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
            // Runs as a single DELETE. An unknown hash matches zero rows and does not throw.
            await db.Contents.Where(c => c.sha256 == sha256).ExecuteDeleteAsync(ct);
        }
    }
}
