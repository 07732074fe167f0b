namespace Guardian.EfCore.Models.Eset;

/// <summary>
/// A log row that carries its own surrogate key.
/// </summary>
public interface IIdentityKeyedLog : IClientFkLog
{
  /// <summary>
  /// Id is nullable until the database assigns it.
  /// </summary>
  long? Id { get; set; }
}
