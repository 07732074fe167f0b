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
  ExternalMailClient = 5,
  // Policy values the server reads: mail or server updates (SERVICE licences), the weekly check
  // against the local manifest, daily signatures only, and the engine-age policies.
  Email = 6,
  Server = 7,
  Database = 8,
  OnlyDailySignature = 9,
  Conservative = 10,
  Aggressive = 11
}
