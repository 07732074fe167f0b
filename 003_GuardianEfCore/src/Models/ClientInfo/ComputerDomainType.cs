namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// Active Directory membership state of the computer.
/// </summary>
public static class ComputerDomainType
{
  /// <summary>
  /// Unknown covers a membership state that could not be read, which is distinct from Unjoined.
  /// </summary>
  public const string Domain = "domain";
  public const string Workgroup = "workgroup";
  public const string Unjoined = "unjoined";
  public const string Unknown = "unknown";
}
