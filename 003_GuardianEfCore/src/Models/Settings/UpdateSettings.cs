namespace Guardian.EfCore.Models.Settings;

public enum UpdateSettings
{
  /// <summary>
  /// Numbering starts at 1. The context uses 0 as the sentinel that leaves the database default of
  /// Weekly in place.
  /// </summary>
  Daily = 1,
  Weekly = 2,
  Pop3 = 3,
  IMAP = 4,
  ExternalMailClient = 5
}
