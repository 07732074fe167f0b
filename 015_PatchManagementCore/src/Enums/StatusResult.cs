namespace Patch.Management.Core.Enums;

/// <summary>How one package run ended on a client.</summary>
public enum StatusResult
{
    Success,
    Fail,
    Skip
}
