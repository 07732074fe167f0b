namespace Patch.Management.Core.Helpers.Registry;

/// <summary>A registry value read as text, and whether only the 32-bit view holds it.</summary>
public readonly struct RegistryValueRead
{
    public RegistryValueRead(string? value, bool from32BitView)
    {
        Value = value;
        From32BitView = from32BitView;
    }

    /// <summary>Null when neither view holds the value.</summary>
    public string? Value { get; }

    public bool From32BitView { get; }
}
