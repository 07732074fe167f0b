using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Reboot;
using Patch.Management.Core.WindowsUpdate;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>The restart mode in force and the guardrails that weakened the policy's mode to it.</summary>
public sealed record WuRebootCoordination(string Mode, IReadOnlyList<string> Clamps);

/// <summary>
/// Drives the restart an install needs (the cycle <see cref="WuInstallEngine"/> opens): the policy's mode
/// weakened by the guardrails (<see cref="EffectiveMode"/>), a countdown of the policy's warning minutes
/// when the mode restarts on its own (scheduled: in a restart window; force_at_deadline: past the
/// deadline), the restart call with its event, and the boot that completes it. The operator's restart
/// requests (<see cref="WuRebootRequests"/>) are evaluated first on every pass.
/// </summary>
public sealed class WuRebootCoordinator(WuRebootStateStore store, WuRebootRequests requests, WuInstallStateStore installs,
    IWuLocalFloorSource floor, IWuSessionProbe sessions, IRegistryHelper registry, IWuSystemProbe probe, IRebootExecutor executor,
    WuEventOutbox outbox, TimeProvider time, ILogger<WuRebootCoordinator> logger)
{
    public const string TriggerInstall = "install";
    public const string TriggerUser = "user";
    public const string RestartMessage = "Windows restarts to finish installing updates.";

    /// <summary>
    /// The mode of the policy, weakened by: the ceiling (an unverified policy notifies at most), the
    /// local never-reboot floor and a server clock too far from this host's (notify), and, with nobody
    /// signed in, a policy that does not allow an unattended restart (prompt, which waits for a user).
    /// </summary>
    public static WuRebootCoordination EffectiveMode(WuAssignmentResponse? assignment, WuLocalFloor floor,
        Func<WuAssignmentResponse?, string?> ceiling, bool interactiveUser, long serverOffsetMs)
    {
        var clamps = new List<string>();
        var mode = WuRebootModes.Weaker(assignment?.Reboot?.Mode, "force_at_deadline");
        void Clamp(string limit, string reason)
        {
            var weaker = WuRebootModes.Weaker(mode, limit);
            if (weaker == mode) return;
            mode = weaker;
            clamps.Add(reason);
        }
        Clamp(ceiling(assignment) ?? "none", "unverified_policy");
        if (floor.NeverReboot) Clamp("notify", "never_reboot");
        if (Math.Abs(serverOffsetMs) > WuSignedPolicyCheck.MaxServerSkew.TotalMilliseconds) Clamp("notify", "clock_skew");
        if (!interactiveUser && assignment?.UnattendedRebootOk != true) Clamp("prompt", "unattended_reboot_not_ok");
        return new WuRebootCoordination(mode, clamps);
    }

    /// <summary>
    /// A changed <c>BootId</c> decides when both are known; otherwise a last boot time more than a minute
    /// after the recorded one. False on every doubt.
    /// </summary>
    internal static bool NewBoot(int? bootBefore, DateTimeOffset? lastBefore, int? bootNow, DateTimeOffset? lastNow)
    {
        if (bootNow is not null && bootBefore is not null) return bootNow != bootBefore;
        return lastNow is { } after && lastBefore is { } at && after > at.AddMinutes(1);
    }

    /// <summary>One pass: the operator's requests, then the boot that completes a restart, the install's cycle followed, and its restart driven.</summary>
    public async Task RunAsync(string? serverIp, WuAssignmentResponse? assignment, CancellationToken ct)
    {
        await requests.TickAsync(serverIp, ct);
        var install = installs.Load();
        await store.Lock.WaitAsync(ct);
        try
        {
            var state = store.Load();
            var now = time.GetUtcNow();
            var changed = Completed(state, now) | Follow(state, install, assignment, now);
            // An operator's restart request in process has the computer; the install's restart waits for it.
            if (state.Cycle is not null && !requests.Active)
                changed |= Drive(state, now);
            if (changed)
                store.Save(state);
        }
        finally
        {
            store.Lock.Release();
        }
    }

    internal WuRebootCoordination Mode(WuRebootState state) =>
        EffectiveMode(state.Assignment, floor.Read(), WuRebootCeiling.Effective, sessions.InteractiveSessionActive(), state.ServerOffsetMs);

    /// <summary>A restart this agent called, followed by a new boot: done; not followed by one in time: failed.</summary>
    private bool Completed(WuRebootState state, DateTimeOffset now)
    {
        var initiated = state.Initiated;
        if (initiated?.EventUid is null) return false;
        var (bootId, lastBoot) = BootFacts();
        if (!NewBoot(initiated.BootId, initiated.LastBoot, bootId, lastBoot))
        {
            if (now <= initiated.Due + PmRebootProtocol.NotRebootedAfter) return false;
            Event(state, "reboot_failed", initiated.Mode ?? "none", initiated.ActorKind ?? "agent", "not_rebooted");
            logger.LogWarning("Restart failed: no new boot {Minutes} min after the restart call", PmRebootProtocol.NotRebootedAfter.TotalMinutes);
            state.Initiated = null;
            return true;
        }
        Event(state, "reboot_completed", initiated.Mode ?? "none", initiated.ActorKind ?? "agent", initiated.Trigger);
        logger.LogInformation("Restart completed: a new boot after the {Trigger} restart", initiated.Trigger);
        state.CompletedBootId = bootId;
        state.CompletedLastBoot = lastBoot;
        state.Initiated = null;
        return true;
    }

    /// <summary>The cycle follows the install: opened when it waits for a restart, closed once it no longer does.</summary>
    private bool Follow(WuRebootState state, WuInstallState install, WuAssignmentResponse? assignment, DateTimeOffset now)
    {
        var changed = false;
        var waiting = install.Phase == WuInstallEngine.PendingReboot && install.Cycle is not null;
        if (waiting && state.Cycle != install.Cycle)
        {
            state.Cycle = install.Cycle;
            state.PendingKind = TriggerInstall;
            state.ReleaseId = install.ReleaseId;
            state.Kb = install.Kb;
            state.InstalledAt = install.PhaseEnteredAt;
            state.ClampsReported.Clear();
            if (state.DeferralReleaseId != install.ReleaseId)
            {
                state.DeferralReleaseId = install.ReleaseId;
                state.DeferralsUsed = 0;
                state.DeferredUntil = null;
            }
            changed = true;
        }
        else if (!waiting && state.Cycle is not null && state.Initiated?.EventUid is null)
        {
            state.Cycle = null;
            state.PendingKind = null;
            if (state.Initiated?.Trigger is TriggerInstall or TriggerUser) state.Initiated = null;
            changed = true;
        }
        if (assignment is not null)
        {
            state.Assignment = assignment;
            state.ServerOffsetMs = (long)(assignment.ServerNowUtc - now).TotalMilliseconds;
            if (assignment.SignedPolicyVerified) state.SignedHostClass = assignment.HostClass;
            changed = true;
        }
        return changed;
    }

    /// <summary>The countdown started when the mode restarts on its own and the moment has come; the restart called when it is due.</summary>
    private bool Drive(WuRebootState state, DateTimeOffset now)
    {
        var coordination = Mode(state);
        var changed = false;
        foreach (var clamp in coordination.Clamps.Where(c => !state.ClampsReported.Contains(c)))
        {
            logger.LogWarning("WU restart for {Kb}: the policy's mode is weakened to {Mode} ({Clamp})", state.Kb, coordination.Mode, clamp);
            state.ClampsReported.Add(clamp);
            changed = true;
        }
        var automatic = coordination.Mode is "scheduled" or "force_at_deadline";
        var initiated = state.Initiated;
        if (initiated is not null)
        {
            if (initiated.EventUid is not null || initiated.Trigger != TriggerInstall) return changed;
            if (!automatic)
            {
                // Weakened meanwhile: the countdown stops.
                state.Initiated = null;
                return true;
            }
            if (now >= initiated.Due) Restart(state, coordination.Mode, TriggerInstall, "agent", now);
            return true;
        }
        var deadline = Deadline(state);
        var due = coordination.Mode switch
        {
            "scheduled" => (InRestartWindow(state.Assignment, now) && !(state.DeferredUntil > now)) || now >= deadline,
            "force_at_deadline" => now >= deadline,
            _ => false,
        };
        if (!due) return changed;
        var (bootId, lastBoot) = BootFacts();
        state.Initiated = new WuRebootInitiation
        {
            At = now,
            Due = now.AddMinutes(Math.Max(0, state.Assignment?.Reboot?.WarnMinutes ?? 0)),
            BootId = bootId,
            LastBoot = lastBoot,
            ActorKind = "agent",
            Mode = coordination.Mode,
            InteractiveUser = sessions.InteractiveSessionActive(),
            ReleaseId = state.ReleaseId,
            Kb = WuEventRules.IsKb(state.Kb) ? state.Kb! : string.Empty,
            PolicyEtag = WuEventRules.EtagOrEmpty(state.Assignment?.PolicyEtag),
            Trigger = TriggerInstall,
        };
        logger.LogWarning("WU restart for {Kb} ({Mode}): Windows restarts at {Due:u}", state.Kb, coordination.Mode, state.Initiated.Due);
        if (now >= state.Initiated.Due) Restart(state, coordination.Mode, TriggerInstall, "agent", now);
        return true;
    }

    /// <summary>
    /// Calls the restart, within the local floor (never-reboot, restarts per 24 h). The initiation and its
    /// held event are saved before the call, the event released after it, both withdrawn when it failed.
    /// </summary>
    internal bool Restart(WuRebootState state, string mode, string trigger, string actor, DateTimeOffset now)
    {
        var limit = floor.Read();
        if (limit.NeverReboot || state.Restarts.Count(r => r > now - TimeSpan.FromHours(24)) >= limit.MaxRebootsPer24h)
        {
            logger.LogWarning("WU restart for {Kb} not called: the local restart limits forbid it now", state.Kb);
            if (state.Initiated?.EventUid is null) state.Initiated = null;
            return false;
        }
        var entry = Event(state, "reboot_initiated", mode, actor, trigger, held: true);
        var (bootId, lastBoot) = BootFacts();
        state.Initiated = new WuRebootInitiation
        {
            EventUid = entry.EventUid,
            At = state.Initiated?.At ?? now,
            Due = now,
            BootId = bootId,
            LastBoot = lastBoot,
            ActorKind = actor,
            Mode = mode,
            InteractiveUser = entry.InteractiveUser,
            ReleaseId = entry.ReleaseId,
            Kb = entry.Kb,
            PolicyEtag = entry.PolicyEtag,
            Trigger = trigger,
        };
        state.Restarts.Add(now);
        // Saved before the call: the process may not outlive the restart.
        store.Save(state);
        var call = executor.Restart(mode == "force_at_deadline", RestartMessage);
        if (call.Ok)
        {
            outbox.Release(entry.EventUid);
            logger.LogWarning("WU restart for {Kb}: Windows restarts now ({Mode}, {Trigger}, {Method})", state.Kb, mode, trigger, call.Method);
            return true;
        }
        outbox.Remove([entry.EventUid]);
        state.Initiated = null;
        state.Restarts.Remove(now);
        logger.LogError("WU restart for {Kb} failed: the restart call failed ({Method}, error {Error})", state.Kb, call.Method, call.Error);
        return false;
    }

    /// <summary>The earlier of the release's deadline and the policy's hours after the install; never when neither is set.</summary>
    private static DateTimeOffset Deadline(WuRebootState state)
    {
        var afterInstall = state.InstalledAt is { } at && state.Assignment?.Reboot?.DeadlineHoursAfterInstall is { } hours
            ? at.AddHours(hours) : DateTimeOffset.MaxValue;
        var release = state.Assignment?.EffectiveDeadlineAt ?? DateTimeOffset.MaxValue;
        return afterInstall < release ? afterInstall : release;
    }

    private static bool InRestartWindow(WuAssignmentResponse? assignment, DateTimeOffset now) =>
        (assignment?.RebootIntervalsUtc ?? []).Any(i => i is [var from, var to] && from <= now && now < to)
        && !(assignment?.RebootBlackoutsUtc ?? []).Any(b => b is [var from, var to] && from <= now && now < to);

    private (int? BootId, DateTimeOffset? LastBoot) BootFacts() =>
        (registry.GetDword(WuInventoryCollector.PrefetchParametersKey, "BootId"), probe.LastBootTime());

    private WuHostEvent Event(WuRebootState state, string type, string result, string actor, string? trigger, bool held = false)
    {
        var entry = WuEventOutbox.Event(time.GetUtcNow(), type, result, actor, state.ReleaseId, state.Kb, state.Assignment?.PolicyEtag,
            sessions.InteractiveSessionActive(), trigger ?? WuEventRules.OtherReason);
        outbox.Add(entry, held);
        return entry;
    }
}
