namespace Guardian.EfCore.Models.Settings;

// Named ServerActionsEnum because `ServerActions` is the EF Settings entity in this namespace.
public enum ServerActionsEnum
{
  /// <summary>
  /// Numbering starts at 1, so 0 does not name any action.
  /// </summary>
  ScanNetwork = 1,
  UploadClientInfo = 2
}
