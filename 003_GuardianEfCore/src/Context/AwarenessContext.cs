using Microsoft.EntityFrameworkCore;
using Guardian.EfCore.Models.General.Awareness;

namespace Guardian.EfCore.Context;

/// <summary>
/// Context for the awareness schema: awareness x awareness_state x awareness_exam.
/// </summary>
public sealed class AwarenessContext : DbContext
{
    /// <summary>
    /// Awareness rows, mapped into the awareness schema by OnModelCreating.
    /// </summary>
    public DbSet<Awareness> AwarenessData { get; set; } = null!;
    public DbSet<AwarenessExam> AwarenessExams { get; set; } = null!;
    public DbSet<AwarenessState> AwarenessState { get; set; } = null!;

    public AwarenessContext() { }

    public AwarenessContext(DbContextOptions<AwarenessContext> options)
        : base(options) { }

    /// <summary>
    /// Falls back to a local development database when no options were supplied.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Only used when the context was created without options, for example by the parameterless
        // constructor or design-time tooling.
        if (!optionsBuilder.IsConfigured)
        {
            optionsBuilder.UseNpgsql("Host=localhost;Port=5433;Database=guardian;Username=guardian;Password=YOUR_PASSWORD");
        }
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Tables and the unique index on state names are created under the awareness schema unless
        // mapped elsewhere.
        modelBuilder.HasDefaultSchema("awareness");

        // State names are unique.
        modelBuilder.Entity<AwarenessState>()
            .HasIndex(s => s.Name)
            .IsUnique();
    }
}
