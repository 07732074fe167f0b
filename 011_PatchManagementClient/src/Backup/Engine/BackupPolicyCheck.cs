using System.IO.Enumeration;
using Patch.Management.Client.Backup.Index;
using Patch.Management.Core.Backup;

namespace Patch.Management.Client.Backup.Engine;

/// <summary>
/// Turns the server's policy into what this device runs: every value left out gets the device's
/// default, every value is kept within the device's own limits, and the policy's roots become the
/// folders of this machine (each person's known folders; fixed folders only where this machine's
/// administrator allows them and never in or around the system's own folders).
/// </summary>
public sealed class BackupPolicyCheck(IBackupHost host, IBackupFileSystem fs)
{
    public static readonly string[] KnownFolders = ["documents", "desktop", "pictures", "downloads"];
    private const int MaxGlobs = 200, MaxGlobLength = 260, MaxRootKeyLength = 600, MaxHintLength = 64;

    private readonly IBackupHost _host = host ?? throw new ArgumentNullException(nameof(host));
    private readonly IBackupFileSystem _fs = fs ?? throw new ArgumentNullException(nameof(fs));

    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>A policy the device can run: it has a body with a root list.</summary>
    public static bool IsUsable(BackupPolicy? policy) => policy?.Roots is not null;

    public BackupEffectivePolicy Apply(BackupPolicy? policy)
    {
        policy ??= new BackupPolicy();
        var defaults = new BackupEffectivePolicy();
        var (roots, refused) = Roots(policy.Roots);
        return new BackupEffectivePolicy
        {
            Roots = roots,
            RefusedRoots = refused,
            Include = Globs(policy.Include) is { Count: > 0 } include ? include : defaults.Include,
            Exclude = Globs(policy.Exclude),
            MaxFileBytes = Math.Clamp(policy.MaxFileBytes ?? defaults.MaxFileBytes, 1, 16L * 1024 * 1024 * 1024),
            SkipCloudPlaceholders = policy.SkipCloudPlaceholders ?? defaults.SkipCloudPlaceholders,
            Interval = Seconds(policy.IntervalS, defaults.Interval, TimeSpan.FromMinutes(5), TimeSpan.FromDays(7)),
            Reconcile = Seconds(policy.ReconcileS, defaults.Reconcile, TimeSpan.FromHours(1), TimeSpan.FromDays(30)),
            Windows = policy.Windows?.Where(w => w is not null).ToList() ?? defaults.Windows,
            RunMax = policy.RunMaxMin is > 0 ? TimeSpan.FromMinutes(Math.Clamp(policy.RunMaxMin.Value, 5, 1440)) : defaults.RunMax,
            LanCapKbps = Math.Max(0, policy.LanCapKbps ?? 0),
            RunBudgetBytes = Math.Max(0, policy.RunBudgetBytes ?? 0),
            AllowUserBackupNow = policy.AllowUserBackupNow ?? defaults.AllowUserBackupNow,
            AllowUserExclusions = policy.AllowUserExclusions ?? defaults.AllowUserExclusions,
            AllowUserPauseMaxMin = Math.Clamp(policy.AllowUserPauseMaxMin ?? 0, 0, 1440),
            RestoreModes = policy.RestoreModes?.Where(m => m is "copy" or "replace").Distinct().ToList() ?? defaults.RestoreModes,
            DeletedKeepDays = policy.DeletedKeepDays is >= 0 ? policy.DeletedKeepDays : null,
        };
    }

    /// <summary>The root owner's account name for the server's display, or null.</summary>
    public string? OwnerName(BackupRootRow root)
        => root?.owner_sid is { } sid ? BackupAccountLabel.Of(_host.AccountName(sid), Environment.MachineName) : null;

    private (List<BackupRootCandidate> Roots, int Refused) Roots(List<BackupPolicyRoot>? roots)
    {
        var found = new List<BackupRootCandidate>();
        var refused = 0;
        var forbidden = Normalized(_host.ForbiddenFolders());
        var allowed = Normalized(_host.AllowedRoots());
        foreach (var root in roots ?? [])
        {
            if (root?.Kind == BackupRootRow.KindKnownFolder && KnownFolders.Contains(root.Folder))
            {
                foreach (var profile in _host.Profiles())
                {
                    if (_host.KnownFolderPath(profile, root.Folder!) is not { } known)
                        continue;
                    if (!_fs.TryNormalizeRoot(known.Path, out var path) || Touches(path, forbidden))
                    {
                        refused++;
                        continue;
                    }
                    Add(new BackupRootCandidate($"known_folder:{root.Folder}:{profile.Sid.ToUpperInvariant()}",
                        BackupRootRow.KindKnownFolder, Hint(root.Hint, root.Folder!), profile.Sid, path, null!, !known.HiveLoaded));
                }
            }
            else if (root?.Kind == BackupRootRow.KindFixed && root.Path is not null && _fs.TryNormalizeRoot(root.Path, out var path)
                     && allowed.Any(a => Within(path, a)) && !Touches(path, forbidden))
            {
                Add(new BackupRootCandidate("fixed:" + BackupPathRules.KeyForm(path), BackupRootRow.KindFixed, Hint(root.Hint, path),
                    null, path, null!));
            }
            else
            {
                refused++;
            }
        }
        return (found, refused);

        void Add(BackupRootCandidate candidate)
        {
            if (candidate.RootKey.Length > MaxRootKeyLength)
                refused++;
            else if (!found.Any(c => c.RootKey == candidate.RootKey))
                found.Add(candidate);
        }
    }

    private List<string> Normalized(IEnumerable<string> folders)
        => [.. folders.Select(f => _fs.TryNormalizeRoot(f, out var n) ? n : null).Where(n => n is not null).Select(n => n!)];

    /// <summary>True when <paramref name="path"/> lies in one of <paramref name="folders"/> or holds one.</summary>
    private static bool Touches(string path, List<string> folders) => folders.Any(f => Within(path, f) || Within(f, path));

    private static bool Within(string path, string folder)
        => string.Equals(path, folder, PathComparison)
           || path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, PathComparison);

    private static string Hint(string? hint, string fallback)
    {
        var text = BackupPathRules.IsDisplayText(hint, MaxHintLength) ? hint! : fallback;
        return text.Length > MaxHintLength ? text[..MaxHintLength] : text;
    }

    private static List<string> Globs(List<string>? globs)
        => [.. (globs ?? []).Where(g => !string.IsNullOrWhiteSpace(g) && g.Length <= MaxGlobLength).Distinct().Take(MaxGlobs)];

    private static TimeSpan Seconds(int? seconds, TimeSpan fallback, TimeSpan min, TimeSpan max)
        => seconds is > 0 ? TimeSpan.FromSeconds(Math.Clamp(seconds.Value, (long)min.TotalSeconds, (long)max.TotalSeconds)) : fallback;
}

/// <summary>A person's own rule on one entry (by its path) or on a name pattern.</summary>
public sealed record BackupResolvedUserRule(string? RelPath, string? Glob, bool Exclude);

public enum BackupFilterVerdict
{
    Included,
    Excluded,
    /// <summary>Larger than the policy takes.</summary>
    TooLarge,
    /// <summary>A cloud file whose content is not on this machine.</summary>
    Placeholder,
}

/// <summary>
/// Which names of a root the backup takes: a person's own rules first (the one on the nearest path
/// wins), then the policy's excludes, then, for files, its includes, the cloud placeholder rule and
/// the size limit. Patterns match names (or relative paths, when they hold a <c>\</c>) without regard to case.
/// </summary>
public sealed class BackupFilter(BackupEffectivePolicy policy, IReadOnlyList<BackupResolvedUserRule> rules, Func<string, string> nameKey)
{
    // FILE_ATTRIBUTE_OFFLINE, RECALL_ON_OPEN, RECALL_ON_DATA_ACCESS
    private const int PlaceholderAttrs = 0x1000 | 0x40000 | 0x400000;

    private readonly BackupEffectivePolicy _policy = policy ?? throw new ArgumentNullException(nameof(policy));
    private readonly IReadOnlyList<BackupResolvedUserRule> _rules = rules ?? [];
    private readonly Func<string, string> _key = nameKey ?? throw new ArgumentNullException(nameof(nameKey));

    public BackupFilterVerdict Decide(string rel, string name, bool isDirectory, int attrs, long size)
    {
        var own = _rules.Where(r => r.RelPath is not null && Under(rel, r.RelPath)).MaxBy(r => r.RelPath!.Length)
                  ?? _rules.FirstOrDefault(r => r.Glob is not null && Matches(r.Glob, rel, name));
        if (own is { Exclude: true } || own is null && _policy.Exclude.Any(g => Matches(g, rel, name)))
            return BackupFilterVerdict.Excluded;
        if (isDirectory)
            return BackupFilterVerdict.Included;
        if (own is null && !_policy.Include.Any(g => Matches(g, rel, name)))
            return BackupFilterVerdict.Excluded;
        if (_policy.SkipCloudPlaceholders && (attrs & PlaceholderAttrs) != 0)
            return BackupFilterVerdict.Placeholder;
        return size > _policy.MaxFileBytes ? BackupFilterVerdict.TooLarge : BackupFilterVerdict.Included;
    }

    /// <summary>The entry state a verdict gives a file; null for one the backup takes.</summary>
    public static string? StateOf(BackupFilterVerdict verdict) => verdict switch
    {
        BackupFilterVerdict.Excluded => "excluded",
        BackupFilterVerdict.TooLarge => "too_large",
        BackupFilterVerdict.Placeholder => "placeholder",
        _ => null,
    };

    private bool Under(string rel, string folder)
    {
        var (r, f) = (_key(rel), _key(folder));
        return r == f || r.StartsWith(f + "\\", StringComparison.Ordinal);
    }

    private bool Matches(string glob, string rel, string name)
        => FileSystemName.MatchesSimpleExpression(_key(glob), _key(glob.Contains('\\') ? rel : name), ignoreCase: false);
}

/// <summary>Whose backup a caller may see and restore: a person's own known folders; the fixed roots for administrators.</summary>
public static class BackupRestoreScope
{
    public static bool Allows(BackupRootRow root, string? sid, bool administrator)
        => root is not null && (root.kind == BackupRootRow.KindFixed
            ? administrator
            : !string.IsNullOrEmpty(sid) && string.Equals(root.owner_sid, sid, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Windows paths as text, on any platform.</summary>
public static class BackupWinPath
{
    /// <summary>
    /// A local drive path (<c>C:\…</c>, either slash) in its normal form: upper-case drive letter, single
    /// backslashes, no trailing one; false for anything else (UNC, device or relative paths, <c>.</c> or
    /// <c>..</c> segments, characters Windows does not allow in names).
    /// </summary>
    public static bool TryNormalize(string raw, out string path)
    {
        path = string.Empty;
        var s = (raw ?? string.Empty).Trim().Replace('/', '\\');
        if (s.Length < 3 || !char.IsAsciiLetter(s[0]) || s[1] != ':' || s[2] != '\\')
            return false;
        var segments = s[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Any(x => x is "." or ".." || x.IndexOfAny(['<', '>', ':', '"', '|', '?', '*']) >= 0 || x.Any(char.IsControl)))
            return false;
        path = char.ToUpperInvariant(s[0]) + ":\\" + string.Join('\\', segments);
        return true;
    }
}
