using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.AssemblyPath;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// Installs the release the host's assignment targets, within its install windows: the files staged in
/// <c>json\wu\content\</c> checked against the signed sizes and hashes, each added with DISM in order
/// (the servicing stack first when the line says so), every exit code read through the line's signed
/// rules and then DISM's own (<see cref="WuExitCodeMap"/>). A release that needs a restart opens a
/// restart cycle for <see cref="WuRebootCoordinator"/>; after the restart, or at once when none is
/// needed, the host's build and UBR show whether the release took.
/// </summary>
public sealed class WuInstallEngine(WuInstallStateStore store, WuEventOutbox outbox, IWuServicing servicing, IWuSystemProbe probe,
    IRegistryHelper registry, IWuSessionProbe sessions, IAssemblyPathHelper paths, TimeProvider time, ILogger<WuInstallEngine> logger)
{
    public const string Idle = "idle", Staging = "staging", Installing = "installing", PendingReboot = "pending_reboot",
        Verifying = "verifying", Installed = "installed", Blocked = "blocked", Failed = "failed";

    private static readonly Regex HexCode = new(@"\A0x[0-9A-Fa-f]{8}\z", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    private static readonly string[] Outcomes = ["reconcile", "pending_reboot", "retry", "blocked", "failed"];

    /// <summary>DISM's own answers to an added package, read after the line's signed rules.</summary>
    public static readonly IReadOnlyList<WuExitCodeRule> InstallDefaults =
    [
        Rule("0x00000000", "reconcile"),
        Rule("0x00000BC2", "pending_reboot"),
        Rule("0x80070BC2", "pending_reboot"),
        Rule("0x800F081E", "reconcile"),
        Rule("0x800F082F", "blocked", "blocked_reboot_required"),
        Rule("0x800F0823", "blocked", "ssu_required"),
        Rule("0x80070020", "retry", "wu_busy"),
        Rule("0x80070005", "retry", "wu_busy"),
    ];

    private string ContentFolder => Path.Combine(paths.GetAssemblyDirectoryPath(), "json", "wu", "content");

    /// <summary>
    /// The exit-code rules that can be applied: a code as "0x" and eight hex digits (upper-cased), a known
    /// outcome, a reason code where the outcome needs one; the first rule of a code wins, at most 64.
    /// </summary>
    public static List<WuExitCodeRule> WellFormedExitCodes(IReadOnlyList<WuExitCodeRule>? rules) =>
        (rules ?? [])
            .Where(r => r is not null && HexCode.IsMatch(r.Code ?? string.Empty) && Outcomes.Contains(r.Outcome, StringComparer.Ordinal)
                && (r.Outcome is not ("failed" or "blocked") || (r.Reason is not null && WuEventRules.MaskReason(r.Reason) == r.Reason)))
            .DistinctBy(r => r.Code.ToUpperInvariant())
            .Take(64)
            .Select(r => new WuExitCodeRule
            {
                Code = "0x" + r.Code[2..].ToUpperInvariant(),
                Outcome = r.Outcome,
                Reason = r.Outcome is "failed" or "blocked" ? r.Reason : null,
                CountsAttempt = r.Outcome == "failed" && r.CountsAttempt,
            })
            .ToList();

    /// <summary>
    /// One pass: the install record moved on by what happened since (a restart, the host's UBR, age),
    /// then, when the ring may act on the assignment (<see cref="WuInstallLimits.RingAllowed"/>) and an
    /// install window is open, the target installed. Returns the record as saved.
    /// </summary>
    public async Task<WuInstallState> RunAsync(WuAssignmentResponse? assignment, CancellationToken ct)
    {
        await store.Lock.WaitAsync(ct);
        try
        {
            var state = store.Load();
            var now = time.GetUtcNow();
            Settle(state, assignment, now);
            var target = WuInstallLimits.RingAllowed(assignment) ? assignment!.Target : null;
            if (target is not null)
            {
                Adopt(state, target, assignment!.RetryGeneration, now);
                if (state.Phase is Idle or Staging or Blocked && InWindow(assignment, now))
                    await InstallAsync(state, assignment, target, now, ct);
            }
            state.DroppedEvents = outbox.Dropped;
            store.Save(state);
            return state;
        }
        finally
        {
            store.Lock.Release();
        }
    }

    private void Settle(WuInstallState state, WuAssignmentResponse? assignment, DateTimeOffset now)
    {
        var age = now - (state.PhaseEnteredAt ?? now);
        switch (state.Phase)
        {
            case PendingReboot:
                var (bootId, lastBoot) = BootFacts();
                if (WuRebootCoordinator.NewBoot(state.BootId, state.LastBoot, bootId, lastBoot))
                {
                    Enter(state, Verifying, now);
                    Verify(state, assignment, now, TimeSpan.Zero);
                }
                break;
            case Verifying:
                Verify(state, assignment, now, age);
                break;
            case Staging when age > WuInstallLimits.StagingMaxAge:
                Fail(state, assignment, "content_missing", true, now);
                break;
            case Failed when age > WuInstallLimits.FailedCleanupAge:
                // An old failure is forgotten: the release is tried again from the start.
                state.Attempts = 0;
                state.BusyRetries = 0;
                Enter(state, Idle, now);
                break;
        }
    }

    /// <summary>A new release, or the server's new retry generation for it, starts the record afresh.</summary>
    private void Adopt(WuInstallState state, WuAssignmentTarget target, int retryGeneration, DateTimeOffset now)
    {
        if (state.ReleaseId == target.ReleaseId && state.RetryGeneration == retryGeneration)
            return;
        state.ReleaseId = target.ReleaseId;
        state.Kb = target.Kb;
        state.TargetUbr = target.TargetUbr;
        state.LineBuilds = target.LineBuilds ?? [];
        state.RetryGeneration = retryGeneration;
        state.Attempts = 0;
        state.BusyRetries = 0;
        state.Reason = null;
        state.Code = null;
        state.Cycle = null;
        Enter(state, AtTarget(state) ? Installed : Idle, now);
    }

    private async Task InstallAsync(WuInstallState state, WuAssignmentResponse assignment, WuAssignmentTarget target, DateTimeOffset now,
        CancellationToken ct)
    {
        if (target.Installer != "dism")
        {
            Block(state, assignment, "installer_unsupported", now);
            return;
        }
        var need = target.RequiredFreeBytes ?? WuInstallLimits.DefaultFreeMarginBytes;
        if (probe.SystemVolumeFreeBytes() is { } free && free < need)
        {
            Block(state, assignment, "low_disk_space", now);
            return;
        }
        var files = Staged(target);
        if (files is null)
        {
            if (state.Phase != Staging)
                Enter(state, Staging, now);
            state.Reason = "content_pending";
            return;
        }
        if (servicing.Busy())
        {
            Busy(state, assignment, now);
            return;
        }

        Enter(state, Installing, now);
        Event(state, assignment, "install_started", "installing", null);
        // A service stopped in the middle of an install finds the record saying so.
        store.Save(state);
        var rules = WellFormedExitCodes(target.ExitCodes);
        var dismTimeout = target.DismTimeoutMinutes is > 0 and var dism ? TimeSpan.FromMinutes(dism) : WuInstallLimits.DefaultDismTimeout;
        var deadline = now + (target.ServicingCapMinutes is > 0 and var cap ? TimeSpan.FromMinutes(cap) : WuInstallLimits.DefaultServicingCap);
        var restart = false;
        foreach (var file in files)
        {
            var left = deadline - time.GetUtcNow();
            var run = left <= TimeSpan.Zero
                ? new Core.Helpers.ProcessOutcome { TimedOut = true }
                : await servicing.RunAsync("dism", AddPackage(file, Path.Combine(ContentFolder, "dism.log")), left < dismTimeout ? left : dismTimeout, ct);
            var outcome = WuExitCodeMap.Interpret(run, rules, InstallDefaults, "install_failed", servicing.Busy());
            state.Code = outcome.Code;
            logger.LogInformation("WU install of {Kb}: {File} ended {Code}: {Outcome} {Reason}", state.Kb, Path.GetFileName(file),
                outcome.Code ?? "(no exit code)", outcome.Outcome, outcome.Reason);
            switch (outcome.Outcome)
            {
                case "reconcile":
                    continue;
                case "pending_reboot":
                    restart = true;
                    continue;
                case "retry":
                    Busy(state, assignment, time.GetUtcNow());
                    return;
                case "blocked":
                    Block(state, assignment, outcome.Reason ?? "blocked", time.GetUtcNow());
                    return;
                default:
                    Fail(state, assignment, outcome.Reason ?? "install_failed", outcome.CountsAttempt, time.GetUtcNow());
                    return;
            }
        }
        now = time.GetUtcNow();
        state.Reason = null;
        if (restart)
        {
            (state.BootId, state.LastBoot) = BootFacts();
            state.Cycle = Guid.NewGuid().ToString("N");
            Enter(state, PendingReboot, now);
            Event(state, assignment, "install_pending_reboot", PendingReboot, null);
            return;
        }
        Enter(state, Verifying, now);
        Verify(state, assignment, now, TimeSpan.Zero);
    }

    /// <summary>The host on the target build and UBR: installed. Not there within the wait after the boot: failed.</summary>
    private void Verify(WuInstallState state, WuAssignmentResponse? assignment, DateTimeOffset now, TimeSpan age)
    {
        if (state.TargetUbr is null || AtTarget(state))
        {
            Enter(state, Installed, now);
            state.Reason = null;
            Event(state, assignment, "install_verified", Installed, null);
            logger.LogInformation("WU release {Kb} installed: the host is on UBR {Ubr}", state.Kb, state.TargetUbr);
        }
        else if (age > WuInstallLimits.VerifyingMaxAgeAfterBoot)
        {
            Fail(state, assignment, "verify_failed", true, now);
        }
    }

    /// <summary>The host's build is one of the line's and its UBR at least the target's (without a target UBR the exit codes decide).</summary>
    private bool AtTarget(WuInstallState state)
    {
        var build = int.TryParse(registry.GetString(WuInventoryCollector.CurrentVersionKey, "CurrentBuildNumber"), out var b) ? b : (int?)null;
        return state.TargetUbr is { } target
            && registry.GetDword(WuInventoryCollector.CurrentVersionKey, "UBR") is { } ubr && ubr >= target
            && (state.LineBuilds.Count == 0 || (build is not null && state.LineBuilds.Contains(build.Value)));
    }

    private void Busy(WuInstallState state, WuAssignmentResponse assignment, DateTimeOffset now)
    {
        state.BusyRetries++;
        if (state.BusyRetries > WuInstallLimits.BusyRetryWindows)
        {
            Fail(state, assignment, "wu_busy", true, now);
            return;
        }
        state.Reason = "wu_busy";
        Enter(state, Idle, now);
    }

    private void Block(WuInstallState state, WuAssignmentResponse? assignment, string reason, DateTimeOffset now)
    {
        if (state.Phase != Blocked || state.Reason != reason)
            Event(state, assignment, "install_blocked", Blocked, reason);
        state.Reason = reason;
        Enter(state, Blocked, now);
        logger.LogWarning("WU install of {Kb} blocked ({Reason})", state.Kb, reason);
    }

    /// <summary>A failure that counts brings the release nearer its last attempt; at the cap it stays failed.</summary>
    private void Fail(WuInstallState state, WuAssignmentResponse? assignment, string reason, bool counts, DateTimeOffset now)
    {
        if (counts) state.Attempts++;
        state.Reason = reason;
        var final = state.Attempts >= WuInstallLimits.MaxAttempts;
        Enter(state, final ? Failed : Idle, now);
        Event(state, assignment, "install_failed", final ? Failed : "retry", reason);
        logger.LogWarning("WU install of {Kb} failed ({Reason}, attempt {Attempts} of {Max})", state.Kb, reason, state.Attempts, WuInstallLimits.MaxAttempts);
    }

    private static void Enter(WuInstallState state, string phase, DateTimeOffset now)
    {
        state.Phase = phase;
        state.PhaseEnteredAt = now;
    }

    /// <summary>The target's files in install order, each staged with its signed size and hash; null while one is not.</summary>
    private List<string>? Staged(WuAssignmentTarget target)
    {
        WuProtectedFolder.Ensure(ContentFolder);
        var ordered = (target.Files ?? []).Where(f => f is not null)
            .OrderBy(f => target.SsuFirst && f.Role == "ssu" ? 0 : 1).ThenBy(f => f.Order).ToList();
        var staged = new List<string>();
        foreach (var file in ordered)
        {
            var path = Path.Combine(ContentFolder, Path.GetFileName(file.FileName ?? file.Sha256 ?? string.Empty));
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !Sha256Matches(path, file.Sha256))
                return null;
            staged.Add(path);
        }
        return staged.Count > 0 ? staged : null;
    }

    private static bool Sha256Matches(string path, string? sha256)
    {
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<string> AddPackage(string packagePath, string logPath) =>
        ["/Online", "/Add-Package", "/PackagePath:" + packagePath, "/Quiet", "/NoRestart", "/LogPath:" + logPath, "/English"];

    private static bool InWindow(WuAssignmentResponse assignment, DateTimeOffset now) =>
        (assignment.MaintenanceSlotUtc is [var from, var to] && from <= now && now < to)
        || (assignment.InstallIntervalsUtc ?? []).Any(i => i is [var start, var end] && start <= now && now < end);

    private (int? BootId, DateTimeOffset? LastBoot) BootFacts() =>
        (registry.GetDword(WuInventoryCollector.PrefetchParametersKey, "BootId"), probe.LastBootTime());

    private void Event(WuInstallState state, WuAssignmentResponse? assignment, string type, string result, string? reason) =>
        outbox.Add(WuEventOutbox.Event(time.GetUtcNow(), type, result, "agent", state.ReleaseId, state.Kb, assignment?.PolicyEtag,
            sessions.InteractiveSessionActive(), reason));

    private static WuExitCodeRule Rule(string code, string outcome, string? reason = null)
        => new() { Code = code, Outcome = outcome, Reason = reason };
}
