using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Core.Models.Api;

/// <summary>
/// The portal's package edit form adds a file again with an empty download URL. Such repeats are
/// not files of the package and are dropped before a package is stored or handed on.
/// </summary>
public static class PortalEditArtefacts
{
    /// <summary>
    /// Removes each archive entry without a download URL whose file name (ignoring case) another
    /// entry with a URL, or an earlier entry, already lists. Returns how many were removed.
    /// </summary>
    public static int Remove(PackageDetailsData? package)
    {
        var contents = package?.archive_contents;
        if (contents is null) return 0;
        var removed = 0;
        // From the end, so every earlier entry is still in the list when an entry is judged.
        for (var i = contents.Count - 1; i >= 0; i--)
        {
            var entry = contents[i];
            if (entry is null || !string.IsNullOrWhiteSpace(entry.download_url)) continue;
            var repeats = contents.Where((other, j) => j != i && other is not null
                && string.Equals(other.filename ?? "", entry.filename ?? "", StringComparison.OrdinalIgnoreCase)
                && (j < i || !string.IsNullOrWhiteSpace(other.download_url))).Any();
            if (!repeats) continue;
            contents.RemoveAt(i);
            removed++;
        }
        return removed;
    }
}
