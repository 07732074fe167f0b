using System.Text.Json;
using System.Text.RegularExpressions;

namespace Patch.Management.Core.WindowsUpdate;

/// <summary>
/// Reads the releases and lines of a signed envelope. A malformed entry is left out; the signature
/// already vouches for the text, these bounds keep a bad publication from reaching the engine.
/// </summary>
internal static class WuEnvelopeContent
{
    private const int MaxReleases = 200;
    private const int MaxLines = 100;
    private const int MaxFiles = 16;
    private const int MaxMembers = 32;

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
    private static readonly Regex Code = new(@"\A[a-z0-9][a-z0-9._-]{0,63}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Sha256 = new(@"\A[0-9a-f]{64}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Kb = new(@"\AKB[0-9]{4,8}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Version = new(@"\A[0-9]{1,6}(\.[0-9]{1,6}){0,3}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex ExitCode = new(@"\A0x[0-9A-Fa-f]{8}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly Regex Reason = new(@"\A[a-z][a-z0-9_]{0,47}\z", RegexOptions.CultureInvariant, RegexTimeout);
    private static readonly string[] Outcomes = ["reconcile", "pending_reboot", "retry", "blocked", "failed"];

    public static IReadOnlyList<WuEnvelopeRelease> Releases(JsonElement root)
    {
        var releases = new List<WuEnvelopeRelease>();
        foreach (var release in WuJson.Objects(root, "releases", MaxReleases))
        {
            var line = WuJson.String(release, "line");
            if (WuJson.Long(release, "release_id") is not (> 0 and var id) || line is null || !Code.IsMatch(line)) continue;
            var kb = WuJson.String(release, "kb")?.Trim().ToUpperInvariant();
            releases.Add(new WuEnvelopeRelease
            {
                ReleaseId = id,
                Kb = kb is not null && Kb.IsMatch(kb) ? kb : null,
                Line = line,
                TargetUbr = WuJson.Int(release, "target_ubr", 0, int.MaxValue),
                ReleaseDate = WuJson.Date(WuJson.String(release, "release_date")),
                Classification = WuJson.String(release, "classification"),
                Priority = WuJson.Int(release, "priority", -1_000_000, 1_000_000) ?? 0,
                Interim = WuJson.Bool(release, "interim") == true,
                Emergency = WuJson.Bool(release, "emergency") == true,
                Files = [.. WuJson.Objects(release, "files", MaxFiles).Select(File).OfType<WuPolicyFile>()],
                Approvals = Approvals(release),
            });
        }
        return releases;
    }

    private static WuPolicyFile? File(JsonElement file)
    {
        var hash = WuJson.String(file, "sha256");
        var name = WuJson.String(file, "file_name");
        if (hash is null || !Sha256.IsMatch(hash) || WuJson.Long(file, "size") is not (> 0 and var size)
            || string.IsNullOrWhiteSpace(name) || name.Length > 260) return null;
        var ssu = WuJson.String(file, "min_ssu_version");
        return new WuPolicyFile
        {
            Sha256 = hash,
            Size = size,
            FileName = name,
            Url = WuJson.String(file, "url"),
            Role = WuJson.String(file, "role") is { Length: > 0 and <= 32 } role ? role : "payload",
            Order = WuJson.Int(file, "order", 0, 1000) ?? 0,
            CheckpointBuild = WuJson.Int(file, "checkpoint_build", 1, int.MaxValue),
            CheckpointUbr = WuJson.Int(file, "checkpoint_ubr", 0, int.MaxValue),
            ContentId = WuJson.Long(file, "content_id") is > 0 and var content ? content : null,
            MinSsuVersion = ssu is not null && Version.IsMatch(ssu) ? ssu : null,
            MirrorUrl = WuJson.String(file, "mirror_url"),
        };
    }

    private static IReadOnlyList<WuPolicyApproval> Approvals(JsonElement release)
    {
        if (WuJson.Get(release, "approvals", JsonValueKind.Object) is not { } approvals) return [];
        return [.. approvals.EnumerateObject()
            .Where(a => a.Value.ValueKind == JsonValueKind.Object && a.Name.Length is > 0 and <= 16)
            .Take(8)
            .Select(a => new WuPolicyApproval
            {
                Ring = a.Name,
                ApprovedAt = WuJson.Time(a.Value, "approved_at"),
                DeferralDays = WuJson.Int(a.Value, "deferral_days", 0, 365) ?? 0,
                DeadlineAt = WuJson.Time(a.Value, "deadline_at"),
                Expedite = WuJson.Bool(a.Value, "expedite") == true,
                ExpediteBudgetMb = WuJson.Long(a.Value, "expedite_budget_mb") is >= 0 and var budget ? budget : null,
            })];
    }

    public static IReadOnlyList<WuEnvelopeLine> Lines(JsonElement root)
    {
        var lines = new List<WuEnvelopeLine>();
        foreach (var line in WuJson.Objects(root, "lines", MaxLines))
        {
            var code = WuJson.String(line, "code");
            if (code is null || !Code.IsMatch(code)) continue;
            // The three member lists run in parallel: index i of each describes the same member.
            var members = WuJson.Objects(line, "members", MaxMembers)
                .Where(m => WuJson.Int(m, "build", 1, int.MaxValue) is not null).ToList();
            var installer = WuJson.String(line, "installer");
            var verify = WuJson.String(line, "verify_method");
            lines.Add(new WuEnvelopeLine
            {
                Code = code,
                Arch = WuJson.String(line, "arch"),
                Members = [.. members.Select(m => (WuJson.Int(m, "build", 1, int.MaxValue)!.Value, WuJson.Strings(m, "installation_types", MaxFiles)))],
                MemberEditionFamilies = [.. members.Select(m => WuJson.Strings(m, "edition_families", MaxFiles))],
                MemberRequiresEsu = [.. members.Select(m => WuJson.Bool(m, "requires_esu") == true)],
                PackageBuilds = [.. WuJson.Items(line, "package_builds")
                    .Where(b => b.ValueKind == JsonValueKind.Number && b.TryGetInt32(out var build) && build > 0)
                    .Select(b => b.GetInt32()).Distinct().Order().Take(MaxFiles)],
                Eol = Eol(line),
                Installer = installer is not null && Code.IsMatch(installer) ? installer : null,
                SsuFirst = WuJson.Bool(line, "ssu_first") == true,
                VerifyMethod = verify is not null && Code.IsMatch(verify) ? verify : null,
                DismTimeoutMinutes = WuJson.Int(line, "dism_timeout_min", 1, 10_000),
                ServicingCapMinutes = WuJson.Int(line, "servicing_cap_min", 1, 100_000),
                RequiredFreeBytes = WuJson.Long(line, "required_free_bytes") is >= 0 and var free ? free : null,
                ExitCodes = ExitCodes(line),
            });
        }
        return lines;
    }

    private static IReadOnlyList<WuPolicyLineEol> Eol(JsonElement line)
    {
        var result = new List<WuPolicyLineEol>();
        foreach (var item in WuJson.Objects(line, "eol", 64))
        {
            if (WuJson.Int(item, "build", 1, int.MaxValue) is not { } build
                || WuJson.String(item, "edition_family") is not { Length: > 0 } family
                || WuJson.Date(WuJson.String(item, "eol_date")) is not { } eolDate) continue;
            var esu = new Dictionary<string, IReadOnlyList<DateOnly>>(StringComparer.Ordinal);
            foreach (var year in WuJson.Get(item, "esu_year_ends", JsonValueKind.Object)?.EnumerateObject().ToList() ?? [])
            {
                var dates = year.Value.ValueKind == JsonValueKind.Array
                    ? year.Value.EnumerateArray().Take(8).Select(d => d.ValueKind == JsonValueKind.String ? WuJson.Date(d.GetString()) : null).ToList()
                    : [];
                // A family counts only when every one of its dates reads.
                if (dates.Count > 0 && dates.All(d => d is not null)) esu[year.Name] = [.. dates.Select(d => d!.Value)];
            }
            result.Add(new WuPolicyLineEol { Build = build, EditionFamily = family, EolDate = eolDate, EsuYearEnds = esu });
        }
        return result;
    }

    private static IReadOnlyList<WuExitCodeRule> ExitCodes(JsonElement line)
    {
        var rules = new List<WuExitCodeRule>();
        foreach (var item in WuJson.Objects(line, "exit_codes", 64))
        {
            var code = WuJson.String(item, "code");
            var outcome = WuJson.String(item, "outcome");
            var reason = WuJson.String(item, "reason");
            if (code is null || !ExitCode.IsMatch(code) || outcome is null || !Outcomes.Contains(outcome, StringComparer.Ordinal)) continue;
            // Blocked and failed need a reason code; a rule without one is left out.
            var needsReason = outcome is "failed" or "blocked";
            if (needsReason && (reason is null || !Reason.IsMatch(reason))) continue;
            rules.Add(new WuExitCodeRule
            {
                Code = "0x" + code[2..].ToUpperInvariant(),
                Outcome = outcome,
                Reason = needsReason ? reason : null,
                CountsAttempt = outcome == "failed" && (WuJson.Bool(item, "counts_attempt") ?? true),
            });
        }
        return rules;
    }
}
