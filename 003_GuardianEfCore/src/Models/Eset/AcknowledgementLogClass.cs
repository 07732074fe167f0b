namespace Guardian.EfCore.Models.Eset;

/// <summary>
/// Logical <c>Class</c> labels for acknowledged detections.
///
/// Stored as a plain string (no CLR enum) so consumers can filter with
/// WHERE Class = 'virus' without an EF value converter.
/// </summary>
public static class AcknowledgementLogClass
{
  /// <summary>Antivirus detections.</summary>
  public const string Virus = "virus";

  /// <summary>Web / URL filter detections.</summary>
  public const string Web = "web";

  /// <summary>Firewall events.</summary>
  public const string Firewall = "firewall";

  /// <summary>Device-control events.</summary>
  public const string Device = "device";
}
