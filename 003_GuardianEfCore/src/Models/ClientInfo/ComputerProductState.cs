/*
 * String constants for the ESET product's protection state, stored as lowercase text.
 */
namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// ESET product protection state.
/// </summary>
public static class ComputerProductState
{
  public const string On = "on";
  public const string Off = "off";
  public const string Snoozed = "snoozed";
  public const string Expired = "expired";
  public const string Unknown = "unknown";
}
