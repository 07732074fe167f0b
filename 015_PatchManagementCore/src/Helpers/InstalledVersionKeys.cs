using System.Text.RegularExpressions;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Core.Helpers;

/// <summary>
/// A product's registry record may sit under its current or its predecessor brand: the product line
/// named "GaldaTro" became "Albetro" (both prefixes still appear in the keys the products write). A
/// key that names one brand is also read under the other.
/// </summary>
public static class InstalledVersionKeys
{
    private static readonly (Regex Predecessor, string Successor)[] Renames =
    [
        (new Regex(@"\bGaldaTro\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "Albetro"),
    ];

    private static readonly (Regex Successor, string Predecessor)[] Previous =
    [
        (new Regex(@"\bAlbetro\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), "GaldaTro"),
    ];

    /// <summary>
    /// The value of <paramref name="key"/>; when it has none, the value under the other brand. The
    /// key that gave the value is returned with it (the given key when neither has one).
    /// </summary>
    public static (string? Value, string ValueKey) Read(IRegistryHelper registry, string key)
    {
        var value = registry.GetRegistryValue(key);
        if (!string.IsNullOrEmpty(value)) return (value, key);
        foreach (var other in new[] { SuccessorOf(key), PredecessorOf(key) })
        {
            if (other is null) continue;
            var otherValue = registry.GetRegistryValue(other);
            if (!string.IsNullOrEmpty(otherValue)) return (otherValue, other);
        }
        return (value, key);
    }

    /// <summary>
    /// For a completion check: a key that names the predecessor brand is read under the successor
    /// when it holds no value itself.
    /// </summary>
    public static (RegistryValueRead Read, string ValueKey) ReadForCompletionCheck(IRegistryHelper registry, string key)
    {
        var read = registry.ReadRegistryValue(key);
        if (read.Value is not null) return (read, key);
        var successor = SuccessorOf(key);
        if (successor is null) return (read, key);
        var successorRead = registry.ReadRegistryValue(successor);
        return successorRead.Value is null ? (read, key) : (successorRead, successor);
    }

    /// <summary>True when <paramref name="valueKey"/> is <paramref name="key"/> under the successor brand.</summary>
    public static bool IsSuccessor(string key, string valueKey) =>
        SuccessorOf(key) is { } successor && string.Equals(successor, valueKey, StringComparison.OrdinalIgnoreCase);

    private static string? SuccessorOf(string? key) => Rename(key, Renames);

    private static string? PredecessorOf(string? key) => Rename(key, Previous);

    private static string? Rename(string? key, (Regex From, string To)[] names)
    {
        if (string.IsNullOrEmpty(key)) return null;
        foreach (var (from, to) in names)
            if (from.IsMatch(key)) return from.Replace(key, to);
        return null;
    }
}
