/*
 * Checks a PM server's Windows Update assignment against a signed policy envelope and, when the
 * envelope verifies, overwrites the assignment's plan with the signed values. Apply verifies the
 * envelope through the trust store and binds it to the assignment's site, policy etag and server
 * instance. It refuses a sequence below the stored highest and checks that the target release and
 * its files are signed. Rewrite then replaces settings, windows, slots, actions, deadlines,
 * reasons and rollbacks, and the sequence store is raised last. Signed instants are shifted by the
 * server-minus-host clock difference, and two fields remember the last logged mismatch so each
 * warning appears once until it changes.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// Verifies the signed policy the PM server attached and rewrites the assignment from it.
public sealed class WuSignedPolicyCheck
{
    private readonly WuPolicyTrustStore _trust;
    private readonly WuPolicySeqStore _seqs;
    private readonly TimeProvider _time;
    private readonly ILogger<WuSignedPolicyCheck> _logger;
    /// <summary>
    /// The last zone mismatch logged, as "signed/local" minutes; swapped with Interlocked so a
    /// repeated mismatch is not logged again until it clears or changes.
    /// </summary>
    private string? _zoneMismatch;
    /// <summary>
    /// The last logged list of fields where the server's answer differs from the signed policy,
    /// deduplicated the same way as _zoneMismatch.
    /// </summary>
    private string? _answerMismatch;

    /// <summary>
    /// Upper bound on the rollback offers Rollbacks returns, applied after host-scoped offers are
    /// sorted ahead of ring-scoped ones.
    /// </summary>
    internal const int MaxRollbacks = 16;
    /// The tolerance for comparing the server's clock with this host's; larger and the clock is wrong.
    internal static readonly TimeSpan MaxServerSkew = TimeSpan.FromMinutes(10);

    public WuSignedPolicyCheck(WuPolicyTrustStore trust, WuPolicySeqStore seqs, TimeProvider time,
        ILogger<WuSignedPolicyCheck> logger)
    {
        _trust = trust ?? throw new ArgumentNullException(nameof(trust));
        _seqs = seqs ?? throw new ArgumentNullException(nameof(seqs));
        // A null time provider falls back to the system clock, while the other null arguments
        // throw.
        _time = time ?? TimeProvider.System;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// pinning enforced; from this point on an unsigned assignment must be refused
    public bool Pinned => _trust.IsPinned;

    /// Replaces the assignment's install plan with the signed one; a differing answer is reported.
    public bool Apply(WuAssignmentResponse assignment, string? hostname, WuLineFacts? facts, bool pmServer, string? pinnedSiteRef, out string? problem)
    {
        // Missing facts become all-null facts; with a null Build, a target is later dropped with
        // the reason no_inventory.
        facts ??= new WuLineFacts(null, null, null, null);
        problem = null;
        // The signed outputs are reset first, so a refusal or an unsigned pass leaves none of them
        // set from an earlier call on the same assignment.
        assignment.SignedPolicyVerified = false;
        assignment.SignedSuppressNativeWu = false;
        assignment.SignedRollbacks = new List<WuSignedRollback>();
        var now = _time.GetUtcNow();
        var check = WuPolicyEnvelopeVerifier.Verify(_trust, assignment.Envelope, assignment.EnvelopeSig, assignment.KeyId,
            assignment.SignerCert, now);
        // Any status other than the three cases below falls through and is treated as verified,
        // and its Envelope is then dereferenced.
        switch (check.Status)
        {
            // No envelope and no pin: the assignment is used as sent, and SignedPolicyVerified
            // stays false.
            case WuEnvelopeStatus.AbsentAllowed:
                return true;
            case WuEnvelopeStatus.AbsentPinned:
                // restoring the hold from the marker skips the target decision; anything else must be signed
                if (assignment.Target == null && assignment.Reason == "wu_disabled")
                {
                    // Every action, window, slot and scheduled reboot is cleared and the reboot
                    // mode is set to none, so this unsigned hold can stop work but not schedule
                    // any.
                    assignment.HostActions = new List<WuAssignmentHostAction>();
                    assignment.InstallIntervalsUtc = new List<DateTimeOffset[]>();
                    assignment.RebootIntervalsUtc = new List<DateTimeOffset[]>();
                    assignment.MaintenanceSlotUtc = null;
                    assignment.RebootAtUtc = null;
                    assignment.OneTimeReboot = null;
                    assignment.Reboot = new WuAssignmentReboot { Mode = "none" };
                    return true;
                }
                problem = "unsigned";
                return false;
            case WuEnvelopeStatus.Rejected:
                problem = check.Problem;
                return false;
        }
        var env = check.Envelope!;
        // bound to the assignment the answer addresses
        if (!string.Equals(env.SiteRef, assignment.SiteRef, StringComparison.Ordinal)) return Refuse("site_ref", out problem);
        if (!string.Equals(env.PolicyEtag, assignment.PolicyEtag, StringComparison.Ordinal)) return Refuse("policy_etag", out problem);
        // The binding is optional; when present it must parse as a Guid equal to ServerInstanceId,
        // and an unparseable binding is refused the same way as a different one.
        if (env.ServerInstanceBinding != null &&
            (!Guid.TryParse(env.ServerInstanceBinding, out var epoch) || assignment.ServerInstanceId != epoch))
            return Refuse("server_instance_binding", out problem);

        // highest seq counts whether or not applying it holds; a seq equal to the stored one is applying again
        var highest = _seqs.Highest(env.SiteRef);
        // Example: with a stored highest of 7, seq 6 is refused as "seq_rollback (6 < 7)", while
        // seq 7 passes and is applied again.
        if (env.PolicySeq < highest) return Refuse($"seq_rollback ({env.PolicySeq} < {highest})", out problem);
        var host = WuHostname.Normalize(hostname);
        // a host outside every group gets nothing, and then there is no target to check a signature on
        if (assignment.Target != null && !TargetSigned(assignment.Target, env, out problem)) return false;

        // facts is non-null here because of the defaulting at the top. Rewrite runs before the
        // sequence is raised, so if Raise refuses, the assignment is already rewritten but
        // SignedPolicyVerified stays false.
        Rewrite(assignment, env, host, facts!, pmServer, now);
        // Raise can still refuse at this point; the message reads Highest again, so it shows the
        // value the store now holds.
        if (!_seqs.Raise(env.SiteRef, env.PolicySeq, pinnedSiteRef)) return Refuse($"seq_rollback ({env.PolicySeq} < {_seqs.Highest(env.SiteRef)})", out problem);
        assignment.SignedPolicyVerified = true;
        // Native WU suppression comes from the signed result, and only on this verified path.
        assignment.SuppressNativeWu = assignment.SignedSuppressNativeWu;
        return true;
    }

    private static bool Refuse(string code, out string? problem)
    {
        problem = code;
        return false;
    }

    private static bool TargetSigned(WuAssignmentTarget target, WuPolicyEnvelope envelope, out string? problem)
    {
        problem = null;
        var release = envelope.Releases.FirstOrDefault(r => r.ReleaseId == target.ReleaseId);
        if (release == null) return Refuse("release_not_signed", out problem);
        // Every identifying field of the target must equal the signed release exactly; strings are
        // compared ordinally.
        var releaseAgrees = string.Equals(release.Kb, target.Kb, StringComparison.Ordinal)
            && string.Equals(release.Line, target.Line, StringComparison.Ordinal)
            && release.TargetUbr == target.TargetUbr
            && release.Emergency == target.Emergency && release.Interim == target.Interim;
        if (!releaseAgrees) return Refuse("release_differs", out problem);
        var targetFiles = target.Files ?? new();
        // Each target file must match a signed file on hash, size, role and order, with equal
        // counts and distinct hashes. Example: signed [A, B] against target [A, A] passes the
        // count and match tests but fails the distinct test (1 ≠ 2). A null file fails the first
        // test.
        var sameFiles = targetFiles.Count == release.Files.Count && targetFiles.All(f => f != null && release.Files.Any(s =>
            s.Sha256 == f.Sha256 && s.Size == f.Size && s.Role == f.Role && s.Order == f.Order))
            && targetFiles.Select(f => f.Sha256).Distinct(StringComparer.Ordinal).Count() == targetFiles.Count;
        if (!sameFiles) return Refuse("files_not_signed", out problem);
        return true;
    }

    private void Rewrite(WuAssignmentResponse assignment, WuPolicyEnvelope envelope, string? host, WuLineFacts facts,
        bool pmServer, DateTimeOffset now)
    {
        // Server clock minus this host's clock. Example: server 12:00 and host 11:58 give +2 min,
        // and every signed instant below is shifted by that amount into the server's clock.
        var toServer = assignment.ServerNowUtc - now;
        // Example: with the envelope issued at 10:00, a host reading 09:45 is before 09:50, so the
        // clock counts as bad even when the skew to the server is small.
        var badClock = toServer.Duration() > MaxServerSkew || now < envelope.IssuedAt - MaxServerSkew;
        // when the host's clock is wrong these lose the `now` check, so no window can open or extend
        if (envelope.ExpiresAt + toServer < assignment.ExpiresAt) assignment.ExpiresAt = envelope.ExpiresAt + toServer;
        var settings = WuSignedHostSettings.Resolve(envelope, host, pmServer);
        var target = assignment.Target;
        var release = target == null ? null : envelope.Releases.First(r => r.ReleaseId == target.ReleaseId);
        var line = target == null ? null : envelope.Lines.FirstOrDefault(l => l.Code == target.Line);
        // Runs before the fields below are overwritten, so it compares the server's own answer
        // with the signed values.
        ReportDifferences(assignment, settings, line, release);
        var hostClass = settings.HostClass;
        assignment.WuMode = settings.WuMode;
        assignment.InstallMode = settings.InstallMode;
        assignment.InteractiveCommands = settings.InteractiveCommands;
        assignment.AllowUserReboot = settings.AllowUserReboot;
        assignment.UnattendedRebootOk = settings.UnattendedRebootOk;
        // the client's own count is not part of the signed value, and a deferral banked under another answer is not
        // this policy's; the count restarts so the cap is this policy's
        assignment.DeferralsUsed = 0;
        var reboot = settings.Reboot;
        // Membership in a no-auto-reboot group combines the mode with "notify" through
        // WuRebootModes.Weaker.
        if (host != null && envelope.NoAutoRebootGroups.Any(g => g.Matches(host)))
            reboot.Mode = WuRebootModes.Weaker(reboot.Mode, "notify");
        // a host whose clock is off is not trusted to restart on its own
        if (badClock) reboot.Mode = WuRebootModes.Weaker(reboot.Mode, "notify");
        assignment.Reboot = reboot;
        if (badClock) assignment.ClockSkew = true;
        assignment.HostClass = hostClass;
        // the signed blackouts join the restart blackouts sent alongside the windows
        assignment.RebootBlackoutsUtc = (assignment.RebootBlackoutsUtc ?? new()).Concat(envelope.Blackouts
            .Where(b => b.Applies("reboot") && b.From < b.To && now < b.To)
            .Select(b => new[] { b.From + toServer, b.To + toServer })).ToList();
        var ring = settings.Ring;
        assignment.Ring = ring;
        // The approval for this host's ring. It is null without a target or without an approval
        // for that ring; Expedite is then false, and a target is later dropped as no_target.
        var approval = release?.Approvals.FirstOrDefault(a => a.Ring == ring);
        assignment.Expedite = approval?.Expedite ?? false;
        var (localOffset, unknownZone) = TimeBase(envelope, now);
        var installWindows = WuIntervals.Resolve(envelope.InstallWindow, false, envelope.ExtraWindows, envelope.Blackouts,
            "install", now, localOffset, expedite: assignment.Expedite, unknownZone: unknownZone);
        var rebootWindows = WuIntervals.Resolve(envelope.RebootWindow, false, envelope.ExtraWindows, envelope.Blackouts,
            "reboot", now, localOffset, expedite: false, unknownZone: unknownZone);
        // a clock too far out of line resolves against a now it can't be trusted for, so nothing installs
        assignment.InstallIntervalsUtc = badClock ? new() : installWindows
            .Select(i => new[] { i.From + toServer, i.To + toServer }).ToList();
        // Reboot intervals are kept even with a bad clock; the reboot mode has already been
        // weakened to notify in that case.
        assignment.RebootIntervalsUtc = rebootWindows
            .Select(i => new[] { i.From + toServer, i.To + toServer }).ToList();
        // The host's current date in the window zone, used by the end-of-support check.
        var today = DateOnly.FromDateTime(now.ToOffset(localOffset(now)).DateTime);
        var (lineReason, ownLine) = LineReason(envelope, facts, today);
        // Only a slot named for this non-null host, with From before To and not yet over, counts;
        // the earliest by From is taken. With a bad clock, no slot is used.
        var slot = badClock ? null : envelope.MaintenanceSlots.Where(s => s.Hostname == host && host != null && s.From < s.To && now < s.To)
            .OrderBy(s => s.From).FirstOrDefault();
        // Half-open overlap test. Example: slot 02:00–04:00 and install blackout 03:00–05:00
        // overlap because 03:00 < 04:00 and 02:00 < 05:00, so the slot is dropped.
        if (slot != null && envelope.Blackouts.Any(b => b.Applies("install") && b.From < slot.To && slot.From < b.To))
            slot = null; // a host in a maintenance window during a blackout waits like everyone else's does
        assignment.MaintenanceSlotUtc = slot == null ? null : new[] { slot.From + toServer, slot.To + toServer };
        // No one-time reboot is set when the reboot phase is off or the class is ot_nav; otherwise
        // the host's unexpired request with the earliest NotAfterUtc is used.
        var request = !envelope.Phase("reboot") || assignment.HostClass == "ot_nav" ? null :
            envelope.OneTimeReboots.Where(o => o.Hostname == host && host != null && now < o.NotAfterUtc)
                .OrderBy(o => o.NotAfterUtc).FirstOrDefault();
        assignment.OneTimeReboot = request == null ? null : new WuAssignmentOneTimeReboot
            { ActionUid = request.ActionUid, NotAfterUtc = request.NotAfterUtc + toServer, IssuedBy = request.IssuedBy };
        // An answer action survives only if a signed action has the same uid, this host and the
        // same action, and has not expired. The values come from the signed entry, and null
        // actions drop out.
        assignment.HostActions = (assignment.HostActions ?? new()).Select(a =>
            (Action: a, Signed: envelope.HostActions.FirstOrDefault(s => a != null && s.ActionUid == a.ActionUid
                && s.Hostname == host && s.Action == a!.Action)))
            .Where(p => p.Signed != null && now < p.Signed.NotAfterUtc)
            .Select(p => new WuAssignmentHostAction { ActionUid = p.Signed!.ActionUid, Action = p.Signed.Action,
                NotAfterUtc = p.Signed.NotAfterUtc + toServer, IssuedBy = p.Signed.IssuedBy }).ToList();
        // The retry generation comes from the signed override for this host and release, or 0 when
        // there is none.
        assignment.RetryGeneration = target == null ? 0 :
            envelope.HostOverrides.FirstOrDefault(o => o.Hostname == host && o.ReleaseId == target.ReleaseId)?.RetryGeneration ?? 0;
        // the PM server's deadline may be later than the signed one but not earlier; without a signed deadline there is none
        if (approval?.DeadlineAt is var deadline && deadline.HasValue)
        {
            // Example at +2 min: a signed deadline of 20:00 becomes 20:02. A server deadline of
            // 19:00 is raised to 20:02, and one of 21:00 is kept.
            if (assignment.EffectiveDeadlineAt < deadline.Value + toServer) assignment.EffectiveDeadlineAt = deadline.Value + toServer;
        }
        else assignment.EffectiveDeadlineAt = null;
        var (hold, by) = Hold(envelope);
        // Without a target, only a hold replaces the reason; otherwise the server's reason and
        // DisabledBy stay as sent.
        if (target == null) { if (hold != null) { assignment.Reason = hold; assignment.DisabledBy = by; } }
        else
        {
            // Servicing values are filled in before the reason chain runs, so they are set even if
            // the target is then dropped.
            SignedServicing(target, line, release!);
            // The first non-null reason wins, in the order written. ownLine is non-null whenever
            // lineReason is null, because LineReason returns a line on the only path that can
            // yield a null reason.
            var reason = hold ?? (facts.Build == null ? "no_inventory"
                : lineReason
                ?? (ownLine!.Code != target.Line ? "no_line" : null)
                ?? HostReason(settings)
                ?? (assignment.InstallMode == "none" ? "install_mode_none" : null)
                ?? (line?.Installer == null ? "no_target" : null)
                ?? (envelope.Withdrawn.Contains(target.ReleaseId) ? "no_target" : null)
                ?? (approval?.InstallableFrom(pmServer, envelope.PmServerExtraDeferralDays) is { } installable && installable <= now ? null : "no_target")
                ?? (Exempted(envelope, host, target, now) ? "exempted" : null));
            if (reason != null)
            {
                // DisabledBy takes the hold's owner, which is null when the reason did not come
                // from a global or site disable.
                assignment.Target = null;
                assignment.Reason = reason;
                assignment.DisabledBy = by;
            }
        }
        // Computed after the final reason is set, since suppression depends on it.
        assignment.SignedSuppressNativeWu = SuppressNativeWu(assignment, envelope, settings, host, lineReason, now);
        assignment.SignedRollbacks = Rollbacks(envelope, host, settings, ring, facts.Build, ownLine, now, toServer);
    }

    private static (string? Reason, WuEnvelopeLine? Line) LineReason(WuPolicyEnvelope envelope, WuLineFacts facts, DateOnly today)
    {
        var (match, line, index) = envelope.ResolveLine(facts.Build, facts.InstallationType, facts.EditionId, facts.Arch);
        // No line match, or more than one, ends the check before the end-of-support test.
        if (match == WuEnvelopeLineMatch.None) return ("no_line", null);
        if (match == WuEnvelopeLineMatch.Ambiguous) return ("ambiguous_line", null);
        // the family of the host's own edition, not a portfolio guess (Enterprise is a different line from Professional)
        return (line!.EndOfSupport(index, facts.Build!.Value, WuHostEditions.EditionFamily(facts.EditionId), today: today), line);
    }

    /// the servicing instructions the signed release declares; each a copy, so the shared release keeps its value
    private static void SignedServicing(WuAssignmentTarget target, WuEnvelopeLine? line, WuEnvelopeRelease release)
    {
        // The servicing fields are taken from the signed line; without a line they become null,
        // false or empty.
        target.Installer = line?.Installer;
        target.SsuFirst = line?.SsuFirst ?? false;
        target.LineBuilds = line?.Builds?.ToList() ?? new();
        target.PackageBuilds = line?.PackageBuilds?.ToList() ?? new();
        target.VerifyMethod = line?.VerifyMethod;
        target.DismTimeoutMinutes = line?.DismTimeoutMinutes;
        target.ServicingCapMinutes = line?.ServicingCapMinutes;
        target.RequiredFreeBytes = line?.RequiredFreeBytes;
        // Exit codes pass through WuInstallEngine.WellFormedExitCodes rather than being copied as
        // they are.
        target.ExitCodes = WuInstallEngine.WellFormedExitCodes(line?.ExitCodes);
        // the per-file servicing values the signed release declares
        foreach (var file in target.Files ?? new())
        {
            // First finds a match, because TargetSigned already matched each target file's hash to
            // a signed file; with duplicate signed hashes, the first one is used.
            var f = release.Files.First(f => f.Sha256 == file!.Sha256);
            file!.FileName = f.FileName;
            file.CheckpointBuild = f.CheckpointBuild;
            file.CheckpointUbr = f.CheckpointUbr;
            file.MinSsuVersion = f.MinSsuVersion;
        }
    }

    /// What the answer would have done where it disagrees with the signed policy; the signed values are used either way.
    private void ReportDifferences(WuAssignmentResponse a, WuSignedHostSettings s, WuEnvelopeLine? line, WuEnvelopeRelease? release)
    {
        var differs = new List<string>();
        // Uses default equality, so a null Reboot in the answer compares null with the signed
        // value and counts as a difference.
        void Check<T>(string name, T answer, T signed) { if (!EqualityComparer<T>.Default.Equals(answer, signed)) differs.Add(name); }
        Check("host_class", a.HostClass, s.HostClass);
        Check("wu_mode", a.WuMode, s.WuMode);
        Check("install_mode", a.InstallMode, s.InstallMode);
        Check("ring", a.Ring, s.Ring);
        Check("reboot.mode", a.Reboot?.Mode, s.Reboot.Mode);
        Check("reboot.max_deferrals", a.Reboot?.MaxDeferrals, s.Reboot.MaxDeferrals);
        Check("reboot.defer_hours", a.Reboot?.DeferHours, s.Reboot.DeferHours);
        Check("reboot.deadline_hours_after_install", a.Reboot?.DeadlineHoursAfterInstall, s.Reboot.DeadlineHoursAfterInstall);
        Check("reboot.warn_minutes", a.Reboot?.WarnMinutes, s.Reboot.WarnMinutes);
        Check("interactive_commands", a.InteractiveCommands, s.InteractiveCommands);
        Check("allow_user_reboot", a.AllowUserReboot, s.AllowUserReboot);
        Check("unattended_reboot_ok", a.UnattendedRebootOk, s.UnattendedRebootOk);
        // the servicing instructions, file by file too: each decides what the host runs there
        if (a.Target is { } t)
        {
            Check("installer", t.Installer, line?.Installer);
            Check("ssu_first", t.SsuFirst, line?.SsuFirst ?? false);
            Check("verify_method", t.VerifyMethod, line?.VerifyMethod);
            Check("dism_timeout_min", t.DismTimeoutMinutes, line?.DismTimeoutMinutes);
            Check("servicing_cap_min", t.ServicingCapMinutes, line?.ServicingCapMinutes);
            Check("required_free_bytes", t.RequiredFreeBytes, line?.RequiredFreeBytes);
            foreach (var file in t.Files ?? new())
            {
                // release is non-null here because Rewrite passes a signed release whenever the
                // target is non-null.
                var f = release!.Files.First(f => f.Sha256 == file!.Sha256);
                if (file.FileName != f.FileName || file.CheckpointBuild != f.CheckpointBuild
                    || file.CheckpointUbr != f.CheckpointUbr || file.MinSsuVersion != f.MinSsuVersion)
                    differs.Add("file " + f.Order.ToString(CultureInfo.InvariantCulture));
            }
        }
        var key = differs.Count == 0 ? null : string.Join(", ", differs);
        // Logs only when the field list changes. Example: "ring, wu_mode" on two calls in a row is
        // logged once.
        if (key != null && Interlocked.Exchange(ref _answerMismatch, key) != key)
            _logger.LogWarning("WU signed policy: the PM server's answer differs from the signed policy in {Fields}; the signed values are used", key);
        else if (key == null) Interlocked.Exchange(ref _answerMismatch, null);
    }

    /// <summary>The signed rollback offers this host acts on now. The rollback's line must be the host's own line
    /// and the host's build must be one of that line's builds.</summary>
    internal static List<WuSignedRollback> Rollbacks(WuPolicyEnvelope envelope, string? host, WuSignedHostSettings settings,
        string ring, int? build, WuEnvelopeLine? ownLine, DateTimeOffset now, TimeSpan toServer)
    {
        var none = new List<WuSignedRollback>();
        // Any off phase, disable or pause yields no offers, as does a missing host, build or own
        // line below.
        if (!envelope.Phase("rollback") || envelope.GlobalDisabled || !envelope.Enabled || envelope.Paused) return none;
        if (host == null || build == null || ownLine == null) return none;
        if (settings.HostClass is not ("office" or "crew" or "server")) return none;
        // Host classes and WU modes that block installs also block rollbacks.
        if (HostReason(settings) != null) return none;
        // Host-scoped offers match the hostname; any other scope matches by ring. Offers are
        // sorted host first, then by ActionUid ordinally. Builds merges the line's Builds and
        // PackageBuilds: [100, 200] and [200, 150] give [100, 150, 200]. NotAfterUtc is shifted,
        // while SignedNotAfterUtc keeps the signed instant.
        return envelope.Rollbacks.Where(r => now < r.NotAfterUtc && (r.Scope == "host"
                ? r.Hostname == host : r.Ring == ring))
            .Select(r => (Rollback: r, Line: envelope.Lines.FirstOrDefault(l => l.Code == r.Line)))
            .Where(p => p.Line != null && p.Line.Code == ownLine.Code && p.Line.Builds.Contains(build!.Value))
            // host rollbacks come before ring rollbacks
            .OrderBy(p => p.Rollback.Scope == "host" ? 0 : 1).ThenBy(p => p.Rollback.ActionUid, StringComparer.Ordinal)
            .Take(MaxRollbacks)
            .Select(p => new WuSignedRollback
            {
                ActionUid = p.Rollback.ActionUid, Scope = p.Rollback.Scope, ReleaseId = p.Rollback.ReleaseId,
                Kb = p.Rollback.Kb, Line = p.Rollback.Line,
                Builds = p.Line!.Builds.Concat(p.Line.PackageBuilds).Distinct().OrderBy(b => b).ToList(),
                TargetUbr = p.Rollback.TargetUbr, IssuedBy = p.Rollback.IssuedBy,
                NotAfterUtc = p.Rollback.NotAfterUtc + toServer, SignedNotAfterUtc = p.Rollback.NotAfterUtc,
                RetryGeneration = envelope.HostOverrides.FirstOrDefault(o => o.Hostname == host && o.ReleaseId == p.Rollback.ReleaseId)?.RetryGeneration ?? 0,
            }).ToList();
    }

    private static bool SuppressNativeWu(WuAssignmentResponse assignment, WuPolicyEnvelope envelope,
        WuSignedHostSettings settings, string? host, string? lineReason, DateTimeOffset now)
    {
        // The "or" patterns bind tighter than &&, so the reason must be null, no_target,
        // content_pending or paused, and the remaining conditions must also hold. An unexpired
        // exemption with scope "all" that matches the host turns suppression off.
        return envelope.SuppressNativeWu && assignment.Reason is null or "no_target" or "content_pending"
            or "paused" && !envelope.GlobalDisabled && envelope.Enabled && envelope.Phase("install")
            && lineReason == null && HostReason(settings) == null && assignment.InstallMode != "none"
            && !envelope.Exemptions.Any(e => e.Scope == "all" && (e.ExpiresAt == null || e.ExpiresAt > now)
                && WuHostname.Matches(e.HostnamePattern?.ToUpperInvariant(), host));
    }

    /// The zone the windows are computed with and whether that read can be trusted. Unknown is not a zone: the windows
    /// are then resolved with the unknown flag set.
    private (Func<DateTimeOffset, TimeSpan> Offset, bool Unknown) TimeBase(WuPolicyEnvelope envelope, DateTimeOffset now)
    {
        switch (envelope.UtcOffsetSource)
        {
            case "utc": return (_ => TimeSpan.Zero, false);
            case "override":
                // The override source reads UtcOffsetMin with .Value, so it expects the signed
                // offset to be present.
                var fixedOffset = TimeSpan.FromMinutes(envelope.UtcOffsetMin!.Value);
                return (_ => fixedOffset, false);
            case "server_zone":
                // The time provider's local zone, which is this host's zone; the signed offset is
                // only compared against it.
                var zone = _time.LocalTimeZone;
                var local = (int)zone.GetUtcOffset(now).TotalMinutes;
                // Example: signed 60 and local 120 give the key "60/120"; equal offsets clear the
                // stored mismatch.
                var problem = local == envelope.UtcOffsetMin ? null
                    : $"{envelope.UtcOffsetMin}/{local}";
                if (problem != null && Interlocked.Exchange(ref _zoneMismatch, problem) != problem)
                    _logger.LogWarning("WU signed policy: the PM server's zone offset ({Signed} min) differs from this host's ({Local} min); the daily windows use this host's zone",
                        envelope.UtcOffsetMin, local);
                else if (problem == null) Interlocked.Exchange(ref _zoneMismatch, null);
                // The offset is looked up per instant, so a window after a daylight-saving change
                // uses that instant's offset.
                return (at => zone.GetUtcOffset(at), false);
            // An unrecognised or missing source resolves against UTC with the unknown flag set.
            default: return (_ => TimeSpan.Zero, true);
        }
    }

    /// the hold to subtract from the actions, and who holds it
    private static (string? Reason, string? DisabledBy) Hold(WuPolicyEnvelope envelope) => envelope switch
    {
        { GlobalDisabled: true } => ("wu_disabled", "global"),
        { Enabled: false } => ("wu_disabled", "site"),
        { Paused: true } => ("paused", null),
        _ when !envelope.Phase("install") => ("install_phase_off", null),
        _ => (null, null),
    };

    /// The reason this host's class and WU mode give, or null.
    private static string? HostReason(WuSignedHostSettings settings)
    {
        // The checks run in order: ot_nav is excluded before the class test, so it never reads as
        // unclassified.
        if (settings.HostClass == "ot_nav") return "excluded";
        if (settings.HostClass is not ("office" or "crew" or "server")) return "unclassified";
        if (settings.WuMode is "excluded" or "oem_managed") return "excluded";
        if (settings.WuMode == "monitor_only") return "monitor_only";
        return null;
    }

    /// <summary>
    /// Matches an unexpired exemption whose pattern matches the host. Scope "release" needs the
    /// same release id, and scope "kb" needs the same KB ignoring case; any other scope applies to
    /// every target.
    /// </summary>
    private static bool Exempted(WuPolicyEnvelope envelope, string? host, WuAssignmentTarget target, DateTimeOffset now)
        => envelope.Exemptions.Any(e => WuHostname.Matches(e.HostnamePattern?.ToUpperInvariant(), host)
            && (e.ExpiresAt == null || e.ExpiresAt > now)
            && (e.Scope is not ("release" or "kb") || e.Scope == "release" && e.ReleaseId == target.ReleaseId
                || e.Scope == "kb" && string.Equals(e.Kb, target.Kb, StringComparison.OrdinalIgnoreCase)));
}
