using static Guardian.EfCore.Models.Eset.EsetUpdateManifest;

namespace Guardian.EfCore.Repositories.Interfaces;

public interface IEsetManifestRepository
{
  /// <summary>
  /// Full manifest list.
  /// </summary>
  Task<List<EsetUpdate>> GetUpdateManifests();

  /// <summary>
  /// The largest <see cref="EsetUpdate.VersionNumber"/> in the manifest, or
  /// null when the table is empty.
  /// </summary>
  long? GetLatestVersionNumber();

  /// <summary>
  /// Inserts a new manifest entry or updates an existing one.
  /// </summary>
  Task AddorUpdateEsetUpdate(EsetUpdate esetUpdate);
}
