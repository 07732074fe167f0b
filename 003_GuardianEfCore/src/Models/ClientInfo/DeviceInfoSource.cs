namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// String discriminator for the origin of a device row. Lets the client
/// tell ESET-discovered devices apart from native-Windows scan rows.
/// </summary>
public static class DeviceInfoSource
{
  /// <summary>
  /// These values are case-sensitive discriminators and must match the stored rows exactly.
  /// </summary>
  public const string Eset = "Eset";
  public const string Windows = "Windows";
}
