namespace Guardian.EfCore.Models.Eset;

/// <summary>
/// Common shape of a log row that carries <c>ClientId</c> pointing at its
/// parent client.
/// </summary>
public interface IClientFkLog
{
  /// <summary>
  /// ClientId is nullable, so a log row may exist without a parent client.
  /// </summary>
  long? ClientId { get; set; }
  DateTime LogSaveDate { get; set; }
}
