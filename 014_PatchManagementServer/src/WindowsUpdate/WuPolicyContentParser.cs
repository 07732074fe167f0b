/*
 * Turns a policy JSON document into release, withdrawn-id and servicing-line records, checking
 * each field against fixed patterns and numeric bounds. Releases, Withdrawn and Lines each read
 * one top-level array of the root. Releases hands each file to File and each release to Approvals,
 * and Lines builds its nested lists through ExitCodes, Eol and Strings. Arrays are capped with
 * Take, and a bad optional value becomes null, zero or a default instead of rejecting its record.
 * Only Releases reports rejected entries, as text appended to the caller's problems list;
 * everywhere else malformed entries are dropped without a report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Patch.Management.Core.WindowsUpdate;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Patch.Management.Server.WindowsUpdate;

internal static class WuPolicyContentParser
{
    /// <summary>
    /// Caps on how many raw array elements are read. They count before validation, so invalid
    /// entries still use up the cap.
    /// </summary>
    private const int MaxReleases = 200;
    private const int MaxFilesPerRelease = 16;
    /// <summary>
    /// Inclusive upper bound on a file's declared size; File rejects sizes of zero or less and
    /// sizes above this.
    /// </summary>
    private const long MaxFileBytes = 34359738368;
    /// <summary>
    /// Each pattern has a 100 ms match timeout, so a match that runs longer throws
    /// RegexMatchTimeoutException instead of returning false. Sha256 accepts lowercase hex only, so
    /// an uppercase digest is rejected rather than normalised.
    /// </summary>
    private static readonly Regex Sha256 = new("\\A[0-9a-f]{64}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Shared by release lines, line codes, installers and verify methods: a lowercase letter or
    /// digit first, then up to 63 of lowercase, digit, dot, underscore or hyphen, for 1 to 64
    /// characters in all.
    /// </summary>
    private static readonly Regex Code = new("\\A[a-z0-9][a-z0-9._-]{0,63}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex KbNumber = new("\\AKB[0-9]{4,8}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex SsuVersion = new(@"\A[0-9]{1,6}(\.[0-9]{1,6}){0,3}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex HexCode = new("\\A0x[0-9A-Fa-f]{8}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly Regex ReasonCode = new("\\A[a-z][a-z0-9_]{0,47}\\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Exit-code outcomes ExitCodes accepts, compared ordinally; "failed" and "blocked" also need a
    /// reason.
    /// </summary>
    private static readonly string[] Outcomes = ["reconcile", "pending_reboot", "retry", "blocked", "failed"];

    /// <summary>
    /// Returns an empty list when the root has no "releases" array. A release without a positive
    /// release_id and a valid line is skipped and recorded as a problem; a release whose files all
    /// fail is still kept, with an empty Files list.
    /// </summary>
    public static IReadOnlyList<WuPolicyRelease> Releases(JsonElement root, WuContentHostPolicy hosts, List<string> problems)
    {
        var array = Json.Property(root, "releases", JsonValueKind.Array); if (!array.HasValue) return Array.Empty<WuPolicyRelease>();
        var result = new List<WuPolicyRelease>();
        foreach (var release in array.Value.EnumerateArray().Take(MaxReleases))
        {
            if (release.ValueKind != JsonValueKind.Object) continue;
            var releaseId = Json.Long(release, "release_id"); var line = Json.String(release, "line");
            // The "is not > 0" pattern is also true when release_id is missing or null.
            if (releaseId is not > 0 || line is null || !Code.IsMatch(line)) { problems.Add("releases[].release_id|line"); continue; }
            var files = new List<WuPolicyFile>();
            foreach (var file in (Json.Property(release, "files", JsonValueKind.Array)?.EnumerateArray().Take(MaxFilesPerRelease)) ?? Enumerable.Empty<JsonElement>())
            {
                // A rejected file adds one problem, and a bad mirror adds one more even when the
                // file itself is kept, so a single file can add up to two entries.
                var parsed = File(file, hosts, out var fileProblem, out var mirrorProblem);
                if (parsed is not null) files.Add(parsed); else problems.Add($"release {releaseId}: {fileProblem}");
                if (mirrorProblem is not null) problems.Add($"release {releaseId}: {mirrorProblem}");
            }
            // Trimmed and upper-cased before matching, so " kb5031234 " becomes "KB5031234" and
            // passes; a value that still fails is stored as null without rejecting the release.
            var kb = Json.String(release, "kb")?.Trim().ToUpperInvariant();
            result.Add(new()
            {
                ReleaseId = releaseId.Value,
                Kb = kb is not null && KbNumber.IsMatch(kb) ? kb : null,
                Line = line,
                TargetUbr = Json.Long(release, "target_ubr") is >= 0 and <= int.MaxValue ? (int)Json.Long(release, "target_ubr")!.Value : null,
                ReleaseDate = Json.Date(Json.String(release, "release_date")),
                Classification = Json.String(release, "classification"),
                Priority = Json.Long(release, "priority") is >= -1000000 and <= 1000000 ? (int)Json.Long(release, "priority")!.Value : 0,
                Interim = Json.Bool(release, "interim") == true,
                Emergency = Json.Bool(release, "emergency") == true,
                Files = files,
                Approvals = Approvals(release)
            });
        }
        return result;
    }

    /// <summary>
    /// Skips non-numbers, numbers that don't fit Int64 and ids of zero or less, removes duplicates,
    /// and keeps at most 1000 distinct ids.
    /// </summary>
    public static IReadOnlyList<long> Withdrawn(JsonElement root) => Json.Property(root, "withdrawn", JsonValueKind.Array) is { } values
        ? [.. values.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var id) && id > 0).Select(e => e.GetInt64()).Distinct().Take(1000)]
        : [];

    /// <summary>
    /// Silently drops line objects whose code fails the Code pattern and members without a build in
    /// 1..int.MaxValue.
    /// </summary>
    public static IReadOnlyList<WuPolicyLine> Lines(JsonElement root)
    {
        var array = Json.Property(root, "lines", JsonValueKind.Array); if (!array.HasValue) return Array.Empty<WuPolicyLine>();
        var result = new List<WuPolicyLine>();
        foreach (var line in array.Value.EnumerateArray().Take(100))
        {
            if (line.ValueKind != JsonValueKind.Object) continue;
            var code = Json.String(line, "code"); if (code is null || !Code.IsMatch(code)) continue;
            // Three parallel lists that stay index-aligned because a member adds to all three
            // together or to none.
            var members = new List<(int Build, IReadOnlyList<string> Types)>();
            var memberFamilies = new List<IReadOnlyList<string>>();
            var memberRequiresEsu = new List<bool>();
            foreach (var member in (Json.Property(line, "members", JsonValueKind.Array)?.EnumerateArray().Take(32)) ?? Enumerable.Empty<JsonElement>())
                if (member.ValueKind == JsonValueKind.Object && Json.Long(member, "build") is > 0 and <= int.MaxValue)
                {
                    members.Add(((int)Json.Long(member, "build")!.Value, Strings(member, "installation_types")));
                    memberFamilies.Add(Strings(member, "edition_families"));
                    // A missing requires_esu gives false, but a value that is present and not a
                    // boolean gives true, since TryGetProperty then succeeds.
                    memberRequiresEsu.Add(Json.Bool(member, "requires_esu") ?? member.TryGetProperty("requires_esu", out _));
                }
            var installer = Json.String(line, "installer");
            result.Add(new()
            {
                Code = code,
                Arch = Json.String(line, "arch"),
                Members = members,
                MemberEditionFamilies = memberFamilies,
                MemberRequiresEsu = memberRequiresEsu,
                PackageBuilds = [.. ((Json.Property(line, "package_builds", JsonValueKind.Array)?.EnumerateArray().Take(MaxFilesPerRelease)) ?? Enumerable.Empty<JsonElement>())
                    .Where(b => b.ValueKind == JsonValueKind.Number && b.TryGetInt32(out var build) && build > 0).Select(b => b.GetInt32()).Distinct().OrderBy(b => b)],
                Eol = Eol(line),
                Installer = installer is not null && Code.IsMatch(installer) ? installer : null,
                SsuFirst = Json.Bool(line, "ssu_first") ?? false,
                VerifyMethod = Json.String(line, "verify_method") is { } method && Code.IsMatch(method) ? method : null,
                DismTimeoutMinutes = Json.Long(line, "dism_timeout_min") is > 0 and <= 10000 ? (int)Json.Long(line, "dism_timeout_min")!.Value : null,
                ServicingCapMinutes = Json.Long(line, "servicing_cap_min") is > 0 and <= 100000 ? (int)Json.Long(line, "servicing_cap_min")!.Value : null,
                RequiredFreeBytes = Json.Long(line, "required_free_bytes") is >= 0 and var free ? free : null,
                ExitCodes = ExitCodes(line)
            });
        }
        return result;
    }

    /// <summary>
    /// Drops entries whose code is not "0x" plus eight hex digits or whose outcome is unknown, and
    /// "failed" or "blocked" entries without a valid reason.
    /// </summary>
    private static IReadOnlyList<WuExitCodeRule> ExitCodes(JsonElement line)
    {
        var result = new List<WuExitCodeRule>();
        foreach (var item in (Json.Property(line, "exit_codes", JsonValueKind.Array)?.EnumerateArray().Take(64)) ?? Enumerable.Empty<JsonElement>())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            var code = Json.String(item, "code"); var outcome = Json.String(item, "outcome"); var reason = Json.String(item, "reason");
            if (code is null || !HexCode.IsMatch(code) || !Outcomes.Contains(outcome, StringComparer.Ordinal)) continue;
            if ((outcome is "failed" or "blocked") && (reason is null || !ReasonCode.IsMatch(reason))) continue;
            result.Add(new()
            {
                Code = "0x" + code[2..].ToUpperInvariant(), Outcome = outcome!, Reason = outcome is "failed" or "blocked" ? reason : null,
                CountsAttempt = outcome == "failed" && (Json.Bool(item, "counts_attempt") ?? true)
            });
        }
        return result;
    }

    private static IReadOnlyList<WuPolicyLineEol> Eol(JsonElement line)
    {
        var result = new List<WuPolicyLineEol>();
        foreach (var item in (Json.Property(line, "eol", JsonValueKind.Array)?.EnumerateArray().Take(64)) ?? Enumerable.Empty<JsonElement>())
        {
            // An entry needs a build in range and a non-empty edition_family, or it is skipped
            // whole.
            if (item.ValueKind != JsonValueKind.Object ||
                Json.Long(item, "build") is not (> 0 and <= int.MaxValue) ||
                Json.String(item, "edition_family") is not { Length: > 0 } family) continue;
            // ESU horizons keyed by family name. Malformed entries are skipped individually.
            var esu = new Dictionary<string, IReadOnlyList<DateOnly>>(StringComparer.Ordinal);
            foreach (var prop in Json.Property(item, "esu_year_ends", JsonValueKind.Object)?.EnumerateObject()
                ?? Enumerable.Empty<JsonProperty>())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array) continue;
                // Reads up to eight elements; a non-string or unparseable date becomes null, and
                // one null discards that family's whole list.
                var dates = prop.Value.EnumerateArray().Take(8).Select(d => d.ValueKind == JsonValueKind.String ? Json.Date(d.GetString()) : null).ToList();
                // An empty array is also skipped, so every family kept has at least one date.
                if (dates.Count > 0 && dates.All(d => d is not null))
                    esu[prop.Name] = [.. dates.Select(d => d!.Value)];
            }
            result.Add(new()
            {
                Build = (int)Json.Long(item, "build")!.Value,
                EditionFamily = family,
                EolDate = Json.Date(Json.String(item, "eol_date")) ?? DateOnly.MinValue,
                EsuYearEnds = esu
            });
        }
        return result;
    }

    /// <summary>
    /// Keeps only string elements, capped at 16 after filtering, and gives an empty list when the
    /// property is not an array.
    /// </summary>
    private static IReadOnlyList<string> Strings(JsonElement element, string name) => [.. (Json.Property(element, name, JsonValueKind.Array)?.EnumerateArray().Where(t => t.ValueKind == JsonValueKind.String).Select(t => t.GetString()!).Take(MaxFilesPerRelease)) ?? Enumerable.Empty<string>()];

    /// <summary>
    /// Checks run in order object, sha256, size, file_name, url, and stop at the first failure;
    /// every later problem message starts with the hash.
    /// </summary>
    private static WuPolicyFile? File(JsonElement file, WuContentHostPolicy hosts, out string? problem, out string? mirrorProblem)
    {
        problem = null;
        mirrorProblem = null;
        if (file.ValueKind != JsonValueKind.Object) { problem = "file is not an object"; return null; }
        var hash = Json.String(file, "sha256"); if (hash is null || !Sha256.IsMatch(hash)) { problem = "sha256"; return null; }
        // "is not (> 0 and ...)" also rejects a missing size, which makes the non-null read of
        // Size below safe.
        if (Json.Long(file, "size") is not (> 0 and <= MaxFileBytes)) { problem = $"{hash}: size"; return null; }
        var name = Json.String(file, "file_name"); if (string.IsNullOrWhiteSpace(name) || name.Length > 260) { problem = $"{hash}: file_name"; return null; }
        // The host policy decides whether the url is accepted; its reason text goes into the
        // problem.
        if (!hosts.IsAllowed(Json.String(file, "url"), out _, out var hostProblem)) { problem = $"{hash}: url {hostProblem}"; return null; }
        string? mirror = null;
        // An explicit JSON null mirror_url is treated the same as a missing one.
        if (file.TryGetProperty("mirror_url", out var candidate) && candidate.ValueKind != JsonValueKind.Null)
        {
            // The mirror is only checked once the file itself has passed (host + name):
            // a bad or foreign mirror is reported but does not reject the file.
            var mirrorError = "not_a_string";
            // If the value is not a string, the call is short-circuited, so mirrorError keeps
            // "not_a_string"; otherwise the policy's out value replaces it.
            if (candidate.ValueKind == JsonValueKind.String && hosts.IsMirrorAllowed(candidate.GetString(), name, out _, out mirrorError))
                mirror = candidate.GetString();
            else mirrorProblem = $"{hash}: mirror_url {mirrorError}";
        }
        // Out-of-range optional values fall back: role to "payload", order to 0, checkpoints,
        // content id and SSU version to null.
        return new()
        {
            Sha256 = hash,
            Size = Json.Long(file, "size")!.Value,
            FileName = name,
            Url = Json.String(file, "url"),
            Role = Json.String(file, "role") is { Length: > 0 and <= 32 } role ? role : "payload",
            Order = Json.Long(file, "order") is >= 0 and <= 1000 ? (int)Json.Long(file, "order")!.Value : 0,
            CheckpointBuild = Json.Long(file, "checkpoint_build") is > 0 and <= int.MaxValue ? (int)Json.Long(file, "checkpoint_build")!.Value : null,
            CheckpointUbr = Json.Long(file, "checkpoint_ubr") is >= 0 and <= int.MaxValue ? (int)Json.Long(file, "checkpoint_ubr")!.Value : null,
            ContentId = Json.Long(file, "content_id") is > 0 and var id ? id : null,
            // A wellformed version string or nothing.
            MinSsuVersion = Json.String(file, "min_ssu_version") is { Length: > 0 and <= 32 } ssuVersion && SsuVersion.IsMatch(ssuVersion) ? ssuVersion : null,
            MirrorUrl = mirror
        };
    }

    /// <summary>
    /// Each property of the approvals object is one ring. Non-object values and names longer than
    /// 16 characters are filtered out before the cap of eight, so they don't use it up. Deferral
    /// days outside 0..365 become 0, and an out-of-range expedite budget becomes null.
    /// </summary>
    private static IReadOnlyList<WuPolicyApproval> Approvals(JsonElement release)
    {
        if (Json.Property(release, "approvals", JsonValueKind.Object) is not { } approvals) return Array.Empty<WuPolicyApproval>();
        return [.. (approvals.EnumerateObject().Where(a => a.Value.ValueKind == JsonValueKind.Object && a.Name.Length is > 0 and <= 16).Take(8)).Select(a => new WuPolicyApproval
        {
            Ring = a.Name,
            ApprovedAt = Json.Time(a.Value, "approved_at"),
            DeferralDays = Json.Long(a.Value, "deferral_days") is >= 0 and <= 365 ? (int)Json.Long(a.Value, "deferral_days")!.Value : 0,
            DeadlineAt = Json.Time(a.Value, "deadline_at"),
            Expedite = Json.Bool(a.Value, "expedite") == true,
            ExpediteBudgetMb = Json.Long(a.Value, "expedite_budget_mb") is >= 0 and <= 100000000 ? Json.Long(a.Value, "expedite_budget_mb") : null
        })];
    }
}
