namespace Patch.Management.Core.Helpers.Endpoint;

/// <summary>
/// The tag of keyless discovery datagrams: <c>&lt;text&gt;|&lt;brand&gt;|&lt;product&gt;</c>. The brand is this
/// build's (<see cref="Own"/>); the product, when known, is the Guardian product code of the sender's
/// endpoint. An untagged datagram (no "|") is one of an older server.
/// </summary>
public static class DiscoveryBrand
{
    public const string Own = "Albetro";
    private const char Separator = '|';

    /// <summary><paramref name="text"/> tagged with this build's brand and <paramref name="product"/> when known.</summary>
    public static string Tagged(string text, string? product) =>
        string.IsNullOrEmpty(product)
            ? text + Separator + Own
            : text + Separator + Own + Separator + product;

    /// <summary>The brand of a datagram, or null when it is untagged.</summary>
    public static string? TagOf(string? text) => Part(text, 1);

    /// <summary>The product of a datagram, or null when it names none.</summary>
    public static string? ProductOf(string? text) => Part(text, 2);

    public static bool IsOwnOrUntagged(string? text) =>
        TagOf(text) is not { } tag || string.Equals(tag, Own, StringComparison.OrdinalIgnoreCase);

    /// <summary>True only when both the datagram's product and <paramref name="own"/> are known and differ.</summary>
    public static bool IsOtherProduct(string? text, string? own) =>
        ProductOf(text) is { } product && !string.IsNullOrEmpty(own) && !string.Equals(product, own, StringComparison.Ordinal);

    private static string? Part(string? text, int index)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var parts = text.Trim().Split(Separator);
        return parts.Length > index && parts[index].Trim().Length > 0 ? parts[index].Trim() : null;
    }
}
