/*
 * Persists one global policy as a single row with id 1, so LoadAsync returns that row or null if
 * it has never been saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Patch.Management.EFCore.WindowsUpdate;

public sealed class WuPolicyRepository : IWuPolicyRepository
{
    private readonly IServiceProvider _services;
    public WuPolicyRepository(IServiceProvider services) => _services = services;

    public async Task<WuPolicy?> LoadAsync(CancellationToken ct = default)
    {
        using var scope = _services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<WuDbContext>().Policies.AsNoTracking()
            .SingleOrDefaultAsync(p => p.id == 1, ct);
    }

    public async Task SaveAsync(WuPolicy policy, CancellationToken ct = default)
    {
        if (policy == null) throw new ArgumentNullException(nameof(policy));
        // Forcing id 1 makes every save overwrite the same row. The existence check then picks
        // Update or Add, so the first save inserts the row.
        policy.id = 1;
        using var scope = _services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WuDbContext>();
        if (await db.Policies.AnyAsync(p => p.id == 1, ct)) db.Policies.Update(policy);
        else db.Policies.Add(policy);
        await db.SaveChangesAsync(ct);
    }
}
