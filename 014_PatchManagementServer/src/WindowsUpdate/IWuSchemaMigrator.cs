namespace Patch.Management.Server.WindowsUpdate;

/// <summary>Brings the WU schema up to date.</summary>
public interface IWuSchemaMigrator
{
    Task MigrateAsync(CancellationToken ct);
}
