using Patch.Management.Client.Pipes;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Helpers.Registry;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The Windows Update part of the tray's status pipe: the install and restart the tray shows, and the
/// user's answers to that restart (<c>WU_REBOOT_NOW:&lt;marker&gt;</c>, <c>WU_DEFER:&lt;marker&gt;</c>), which
/// the policy must allow (interactive commands; a user restart; deferrals left) and which must name
/// the restart still pending.
/// </summary>
public sealed class WuTrayCommands(WuRebootCoordinator coordinator, WuRebootStateStore reboots, WuInstallStateStore installs,
    IRegistryHelper registry, TimeProvider time) : IWuTrayCommands
{
    public WuTrayStatus? Status()
    {
        var install = installs.Load();
        var state = reboots.Load();
        var now = time.GetUtcNow();
        var offer = Offer(state, now);
        return new WuTrayStatus
        {
            Phase = install.Phase,
            Kb = install.Kb,
            Reason = install.Reason,
            RebootPending = state.Cycle is not null,
            RebootMode = state.Cycle is null ? null : offer.Mode,
            RebootDueUtc = state.Initiated?.Due,
            DeferredUntilUtc = state.DeferredUntil > now ? state.DeferredUntil : null,
            Marker = state.Cycle,
            CanRebootNow = offer.RebootNow,
            CanDefer = offer.DeferralsLeft > 0,
            DeferralsLeft = offer.DeferralsLeft,
        };
    }

    public async Task<WuCommandResponse> HandleAsync(string action, string? markerId, WuPipeCaller caller, CancellationToken ct)
    {
        if (caller is null || caller.Refusal is not null) return WuCommandResponse.Refused("not_allowed");
        if (!await reboots.Lock.WaitAsync(WuRebootRequests.CommandLockWait, ct)) return WuCommandResponse.Refused("busy");
        try
        {
            var state = reboots.Load();
            var now = time.GetUtcNow();
            if (state.Cycle is null || markerId != state.Cycle) return WuCommandResponse.Refused("stale");
            // On a server only an administrator or a holder of the shutdown privilege may answer.
            var server = (registry.GetString(WuInventoryCollector.CurrentVersionKey, "InstallationType") ?? string.Empty)
                .StartsWith("Server", StringComparison.OrdinalIgnoreCase);
            if (server && !caller.Administrator && !caller.ShutdownPrivilege) return WuCommandResponse.Refused("not_allowed");
            var offer = Offer(state, now);
            switch (action)
            {
                case WuPipeCommands.RebootNow:
                    if (!offer.RebootNow) return WuCommandResponse.Refused("not_allowed");
                    return coordinator.Restart(state, offer.Mode, WuRebootCoordinator.TriggerUser, "user", now)
                        ? new WuCommandResponse { Ok = true, Code = "ok" }
                        : WuCommandResponse.Refused("restart_failed");
                case WuPipeCommands.Defer:
                    if (offer.DeferralsLeft <= 0) return WuCommandResponse.Refused("defer_limit");
                    state.DeferralsUsed++;
                    state.DeferralReleaseId = state.ReleaseId;
                    state.DeferredUntil = now.AddHours(state.Assignment!.Reboot!.DeferHours!.Value);
                    // A countdown not yet called stops; it starts again after the deferral.
                    if (state.Initiated is { EventUid: null }) state.Initiated = null;
                    reboots.Save(state);
                    return new WuCommandResponse { Ok = true, Code = "ok" };
                default:
                    return WuCommandResponse.Refused("invalid_request");
            }
        }
        finally
        {
            reboots.Lock.Release();
        }
    }

    /// <summary>What the user may do about the pending restart: restart now, and how many deferrals are left.</summary>
    private (string Mode, bool RebootNow, int DeferralsLeft) Offer(WuRebootState state, DateTimeOffset now)
    {
        var mode = coordinator.Mode(state).Mode;
        var assignment = state.Assignment;
        if (state.Cycle is null || assignment?.InteractiveCommands != true || state.Initiated?.EventUid is not null)
            return (mode, false, 0);
        var deferrals = mode is "prompt" or "scheduled" && assignment.Reboot?.DeferHours is > 0 && !(state.DeferredUntil > now)
            ? Math.Max(0, (assignment.Reboot.MaxDeferrals ?? 0) - state.DeferralsUsed) : 0;
        return (mode, assignment.AllowUserReboot, deferrals);
    }
}
