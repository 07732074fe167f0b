namespace Patch.Management.Core.Enums;

/// <summary>Which of a package's step lists runs.</summary>
public enum PackagePurpose
{
    Install,
    Update,
    Remove
}
