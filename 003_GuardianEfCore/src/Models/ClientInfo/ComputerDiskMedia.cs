namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// Storage media classification for the system disk, plus an Unknown
/// fallback. Stored as lowercase strings.
/// </summary>
public static class ComputerDiskMedia
{
  /// <summary>
  /// Values are compared as exact lowercase strings, so "SSD" would not match.
  /// </summary>
  public const string Ssd = "ssd";
  public const string Hdd = "hdd";
  public const string Unknown = "unknown";
}
