namespace Guardian.Core.Models.Eset;

/// <summary>Error ids of the endpoint product's RMM replies (<see cref="RMMApplicationStatusError.id"/>).</summary>
public enum ErrorEnum
{
    CommandNotExecutedBecauseItsDisabled = 1,
}
