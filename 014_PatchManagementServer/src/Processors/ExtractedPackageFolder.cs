using System;
using System.Collections.Generic;
using System.Linq;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Server.Processors;

/// <summary>
/// Decides whether a package's prefetched files exist on disk and match the package's file manifest.
/// </summary>
internal static class ExtractedPackageFolder
{
    /// <summary>
    /// Does the package carry a manifest of included files?
    /// </summary>
    public static bool HasEntries(PackageDetailsData package) =>
        package?.archive_contents is { } contents && contents.Any(entry => entry is { });

    /// <summary>
    /// Does the package list any remote files to download (even when it also lists embedded files, or none)?
    /// </summary>
    public static bool HasUrls(PackageDetailsData package) =>
        package is { } &&
        (!string.IsNullOrWhiteSpace(package.download_url)
            || (package.download_urls is { Count: > 0 } urls && urls.Any(url => !string.IsNullOrWhiteSpace(url))));

    /// <summary>
    /// Is this package just install steps, with nothing to download or ship alongside them?
    /// </summary>
    public static bool IsStepsOnly(PackageDetailsData package) => !HasEntries(package) && !HasUrls(package);

    /// <summary>
    /// Is the package ready to stage without more work? A package without a manifest is ready only
    /// when it lists no remote files either, so it needs just its install steps. A package with a
    /// manifest is ready only when every listed file name is on disk at least as often as it is listed.
    /// </summary>
    public static bool IsReady(IEnumerable<string> files, PackageDetailsData package, Func<string, string> fileName)
    {
        // A null package is never ready, even though IsStepsOnly treats null as steps only.
        if (package is not { })
        {
            return false;
        }

        // Without a manifest, readiness depends only on remote files: any download URL means work
        // is still pending, so the package is not ready.
        return !HasEntries(package) ? !HasUrls(package) :
            HasEveryEntry(files, package.archive_contents, fileName);
    }

    /// <summary>
    /// The manifest entry for a file name (case insensitive), or null when there isn't one.
    /// </summary>
    public static ArchiveContent ListedEntry(PackageDetailsData package, string name) =>
        string.IsNullOrEmpty(name) ? null :
        package?.archive_contents?.FirstOrDefault(entry =>
            entry is { } && string.Equals(entry.filename, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts per name, not a set: a manifest listing "a.dll" twice needs two "a.dll" files on
    /// disk, e.g. two entries and one file gives 1 &lt; 2, so not ready. An empty or all-null
    /// manifest passes.
    /// </summary>
    public static bool HasEveryEntry(
        IEnumerable<string> files, IEnumerable<ArchiveContent> entries, Func<string, string> fileName)
    {
        // fileName maps each path to its bare name before grouping; names differing only in case
        // count as the same file, matching the comparison used for manifest entries.
        var present = (files ?? Enumerable.Empty<string>())
            .GroupBy(fileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // Extras (present but not listed) are ignored; only listed occurrences need to be found on disk.
        return (entries ?? Enumerable.Empty<ArchiveContent>())
            .Where(entry => entry is { })
            .GroupBy(entry => entry.filename ?? "", StringComparer.OrdinalIgnoreCase)
            .All(g => present.TryGetValue(g.Key, out var available) && available >= g.Count());
    }
}
