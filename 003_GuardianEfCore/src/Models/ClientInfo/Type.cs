namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// Numbering starts at 1, so default(Type), which is 0, is never a valid classification.
/// </summary>
public enum Type
{
  Installed = 1,
  Trusted = 2,
  Rogue = 3,
  CustomRange = 4,
  /// <summary>
  /// Found by a network discovery scan; deduplicated by hostname.
  /// </summary>
  Discovery = 5
}
