using Patch.Management.Client.Pipes;
using Patch.Management.Core.Auth;
using Patch.Management.Core.Helpers;
using Patch.Management.Core.Helpers.IPC;
using Patch.Management.Core.Helpers.Registry;
using Patch.Management.Core.Reboot;
using Patch.Management.Core.WindowsUpdate;
using Microsoft.Extensions.Logging;

namespace Patch.Management.Client.WindowsUpdate;

/// <summary>
/// The on-demand restart protocol: the client half next to <see cref="WuRebootCoordinator"/>. This executor evaluates the delivered
/// restart document, runs the operator's countdown and reports reboot states. A Windows Update restart that is already counting down
/// goes first. Countdowns use <see cref="WuOperatorRequest.DueUtc"/>/<see cref="WuOperatorRequest.PostponesUsed"/>/<see cref="WuOperatorRequest.PostponedMinutes"/>.
/// </summary>
public sealed class WuRebootRequests
{
	public const string TriggerRebootRequest = "reboot_request";
	public const string PhaseWaiting = "waiting";
	internal const int MaxPendingReports = 200;
	public static readonly TimeSpan CommandLockWait = TimeSpan.FromSeconds(10);
	public const string RestartMessage = "Your IT administrator restarts this computer.";
	private const int MaxDoneActions = 200;

	private readonly WuRebootStateStore _store;
	private readonly PmRebootStore _documents;
	private readonly IWuLocalFloorSource _floor;
	private readonly IWuSessionProbe _sessions;
	private readonly IRegistryHelper _registry;
	private readonly IWuSystemProbe _probe;
	private readonly IRebootExecutor _executor;
	private readonly WuEventOutbox? _outbox;
	private readonly IAuthEventSink _events;
	private readonly TimeProvider _time;
	private readonly Func<DateTimeOffset> _serverNow;
	private readonly Func<string?> _hostname;
	private readonly ILogger<WuRebootRequests> _logger;

	private volatile RebootTrayStatus? _status;
	private volatile bool _active;

	public WuRebootRequests(
		WuRebootStateStore store,
		PmRebootStore documents,
		IWuLocalFloorSource floor,
		IWuSessionProbe sessions,
		IRegistryHelper registry,
		IWuSystemProbe probe,
		IRebootExecutor executor,
		WuEventOutbox? outbox,
		IAuthEventSink? events,
		TimeProvider time,
		Func<DateTimeOffset>? serverNow,
		Func<string?> hostname,
		ILogger<WuRebootRequests> logger)
	{
		_store = store ?? throw new ArgumentNullException(nameof(store));
		_documents = documents ?? throw new ArgumentNullException(nameof(documents));
		_floor = floor ?? throw new ArgumentNullException(nameof(floor));
		_sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
		_registry = registry ?? throw new ArgumentNullException(nameof(registry));
		_probe = probe ?? throw new ArgumentNullException(nameof(probe));
		_executor = executor ?? throw new ArgumentNullException(nameof(executor));
		_outbox = outbox;
		_events = events ?? NullAuthEventSink.Instance;
		_time = time ?? TimeProvider.System;
		_serverNow = serverNow ?? (() => _time.GetUtcNow());
		_hostname = hostname ?? throw new ArgumentNullException(nameof(hostname));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
	}

	/// <summary>True while an operator document is pending or an operator restart is counting down.</summary>
	public bool Active => _active;

	/// <summary>
	/// One evaluation pass, called by <see cref="WuRebootCoordinator"/> before its own work: boot proof, the delivered document,
	/// then a countdown that has come due.
	/// </summary>
	public async Task TickAsync(string? serverIp, CancellationToken ct)
	{
		await _store.Lock.WaitAsync(ct);
		try
		{
			// Load, evaluate and save all happen under the store lock, so a tray command or an
			// acknowledgement cannot interleave with a pass and overwrite its changes. Save runs
			// only when a step reports a change, but the tray status is republished on every pass.
			var state = _store.Load();
			// Order matters: boot proof first, so a request that already rebooted is finished
			// before a newer document could cancel it or a due countdown could call for a second
			// restart.
			var changed = Boot(state);
			changed |= Document(state, serverIp);
			changed |= Due(state);
			if (changed)
			{
				_store.Save(state);
			}
			Publish(state);
		}
		finally
		{
			_store.Lock.Release();
		}
	}

	/// <summary>Complete the request when a new boot is seen, or fail it when no boot followed the restart call in time.</summary>
	private bool Boot(WuRebootState state)
	{
		var request = state.OperatorRequest;
		if (request is null)
		{
			return false;
		}
		var now = _time.GetUtcNow();
		var (bootId, lastBoot) = BootFacts();
		if (Rebooted(request, bootId, lastBoot))
		{
			// Only a new boot after this agent's own restart call counts as "rebooted"; a new boot
			// in any other phase, such as a user restarting during the countdown, is declared
			// "rebooted_otherwise".
			var proven = request.Phase == "rebooting" && request.RestartAtUtc is not null;
			// The held rebooting report becomes sendable only here, once the outcome is known, so
			// the server never sees "rebooting" without the final state that follows it.
			ReleaseHeld(state);
			var declared = proven ? "rebooted" : "rebooted_otherwise";
			Report(state, request, "done", declared);
			Event(3304, AuthEventLevel.Info, $"Remote restart request {request.ActionUid} completed: a new boot ({declared}).");
			_logger.LogInformation("Remote restart {Uid} completed ({Reason})", request.ActionUid, declared);
			Finish(state);
			return true;
		}
		// The timeout counts from the restart call, not from the due time; a request still
		// counting down never times out here.
		if (request.Phase == "rebooting"
			&& request.RestartAtUtc is { } at
			&& now > at + PmRebootProtocol.NotRebootedAfter)
		{
			ReleaseHeld(state);
			Report(state, request, "failed", "not_rebooted");
			Event(3305, AuthEventLevel.Error,
				$"Remote restart request {request.ActionUid} failed: no new boot {PmRebootProtocol.NotRebootedAfter.TotalMinutes:0} minutes after the restart call (not_rebooted).");
			_logger.LogWarning("Remote restart {Uid}: no new boot {Minutes} min after the restart call; failed not_rebooted",
				request.ActionUid, PmRebootProtocol.NotRebootedAfter.TotalMinutes);
			Finish(state);
			return true;
		}
		return false;
	}

	/// <summary>Start a newly delivered document when nothing is in process; refuse unusable ones on disk.</summary>
	private bool Document(WuRebootState state, string? serverIp)
	{
		var document = _documents.Current;
		var host = WuHostname.Normalize(_hostname());
		var request = state.OperatorRequest;
		var changed = false;
		var now = _serverNow();
		// A newer document that no longer lists the request, or disables remote restarts, cancels it.
		if (request is not null && request.Phase != "rebooting"
			&& document is not null && document.Seq > request.DocSeq)
		{
			if (!document.RemoteRebootEnabled || !document.Lists(request.ActionUid))
			{
				Cancel(state, request, document.RemoteRebootEnabled ? "canceled" : "disabled");
				return true;
			}
			// A newer document that still lists the request only moves the seen sequence forward,
			// so the same document is not checked again on the next pass.
			request.DocSeq = document.Seq;
			changed = true;
		}
		// Active while a request is in process or the current document still names an open request for this host.
		_active = state.OperatorRequest is not null
			|| (document is not null && document.ExpiresAt > now && document.For(host).Any(entry => entry.ActionUid is not null && !Done(state, entry.ActionUid)));
		// Only one request runs at a time. An expired, disabled or missing document, or an unknown
		// hostname, starts nothing, although the cancel check above has already run.
		if (state.OperatorRequest is not null || document is null || host is null || document.ExpiresAt <= now
			|| !document.RemoteRebootEnabled)
		{
			return changed;
		}
		foreach (var entry in document.For(host))
		{
			if (entry.ActionUid is null || Done(state, entry.ActionUid))
			{
				continue;
			}
			// A malformed entry is refused and marked done, so it is reported once and not again
			// on every pass.
			if (entry.Invalid is not null)
			{
				Refuse(state, entry, "invalid_request", "invalid " + entry.Invalid);
				changed = true;
				continue;
			}
			// A validity window that closed while the computer was off is skipped.
			if (now >= entry.NotAfterUtc)
			{
				continue;
			}
			// Each entry is checked on its own: a refused entry is marked done and the loop goes
			// on, so a later entry for the same host can still start in this pass.
			var refusal = Refusal(state, entry, serverIp);
			if (refusal is not null)
			{
				Refuse(state, entry, refusal, refusal);
				changed = true;
				continue;
			}
			// A Windows Update restart that is already counting down wins the computer: this document waits, unreported.
			Start(state, entry, document.Seq);
			return true;
		}
		return changed;
	}

	/// <summary>
	/// Why an operator's restart request must not touch this computer, checked in order: never_reboot, ot_nav, unclassified,
	/// server_ack_required, then the rolling 24 h restart cap.
	/// </summary>
	private string? Refusal(WuRebootState state, PmRebootEntry entry, string? serverIp)
	{
		// The floor is read again on each check and not taken from the document, so a local
		// never-reboot setting always wins.
		var floor = _floor.Read();
		// A floor that arrived after the document was written still refuses it.
		if (floor.NeverReboot)
		{
			return "never_reboot";
		}
		// The class is checked both as the document declares it and as the signed state records
		// it, so either source on its own is enough to refuse.
		if (entry.HostClass == "ot_nav" || state.SignedHostClass == "ot_nav")
		{
			return "ot_nav";
		}
		if (entry.HostClass == "unclassified" || state.SignedHostClass == "unclassified")
		{
			return "unclassified";
		}
		if (!entry.ServerAck)
		{
			// Without a server acknowledgement, a declared server class, a server SKU or a host
			// that runs the management server itself is refused.
			if (entry.HostClass == "server" || ServerSku() || RunsPmServer(serverIp))
			{
				return "server_ack_required";
			}
		}
		var now = _time.GetUtcNow();
		// A rolling window. With a cap of 2 and restarts 3 h and 20 h ago, a third request is
		// refused until the older one is more than 24 h old. A cap of 0 refuses every request.
		if (state.Restarts.Count(restart => restart > now - TimeSpan.FromHours(24)) >= floor.MaxRebootsPer24h)
		{
			return "max_reboots_per_24h";
		}
		return null;
	}

	private void Start(WuRebootState state, PmRebootEntry entry, long seq)
	{
		var now = _time.GetUtcNow();
		// The boot facts taken at start are the baseline that Rebooted later compares against.
		var (bootId, lastBoot) = BootFacts();
		var request = new WuOperatorRequest
		{
			ActionUid = entry.ActionUid!,
			Mode = entry.Mode,
			TimerMinutes = entry.TimerMinutes,
			MaxPostpones = entry.MaxPostpones,
			MaxPostponeMinutes = entry.MaxPostponeMinutes,
			StartedUtc = now,
			BootId = bootId,
			LastBoot = lastBoot,
			DocSeq = seq,
		};
		state.OperatorRequest = request;
		// With a Windows Update restart already counting down the request waits until that one is gone and only then starts
		// its own countdown — never two overlapping dialogs.
		if (state.Initiated is not null && state.Initiated.Trigger != TriggerRebootRequest)
		{
			request.Phase = PhaseWaiting;
			_logger.LogInformation("Remote restart {Uid} waits: a Windows Update restart is already counting down", entry.ActionUid);
			return;
		}
		BeginCountdown(state, request, now);
	}

	private void BeginCountdown(WuRebootState state, WuOperatorRequest request, DateTimeOffset now)
	{
		request.Phase = "countdown";
		// The countdown starts when the request is accepted, not when the document was written.
		// For example, a timer of 15 min accepted at 10:00 is due at 10:15.
		request.DueUtc = now.AddMinutes(request.TimerMinutes);
		Report(state, request, "countdown", null);
		Event(3300, AuthEventLevel.Warning, $"Remote restart request {request.ActionUid} accepted: countdown started (mode {request.Mode}, timer {request.TimerMinutes} min, due {PmRebootProtocol.Time(request.DueUtc.Value)} UTC).");
		_logger.LogWarning("Remote restart {Uid} ({Mode}): Windows restarts at {Due:u}", request.ActionUid, request.Mode, request.DueUtc);
	}

	private bool Due(WuRebootState state)
	{
		var request = state.OperatorRequest;
		if (request is null)
		{
			return false;
		}
		var now = _time.GetUtcNow();
		if (request.Phase == PhaseWaiting)
		{
			// Waiting lasts until the Windows Update initiation is cleared, and only then does the
			// timer start, counted from that moment.
			if (state.Initiated is not null)
			{
				return false;
			}
			BeginCountdown(state, request, now);
			return true;
		}
		// A due time that passed while the service was down restarts the computer on the first
		// pass.
		if ((request.Phase == "countdown" || request.Phase == "postponed") && request.DueUtc is { } due && now >= due)
		{
			Restart(state, request, "due");
			return true;
		}
		return false;
	}

	private void Restart(WuRebootState state, WuOperatorRequest request, string reason)
	{
		var now = _time.GetUtcNow();
		var force = request.Mode == "forced";
		// The initiation event is queued and the rebooting report held, both saved before the restart is called.
		string? eventUid = null;
		if (_outbox is not null && state.Assignment is not null)
		{
			var floor = _floor.Read();
			// The event records the coordination mode in effect right now as its result, next to
			// the operator actor.
			var coordination = WuRebootCoordinator.EffectiveMode(
				state.Assignment, floor, WuRebootCeiling.Effective, _sessions.InteractiveSessionActive(), state.ServerOffsetMs);
			var result = coordination.Mode;
			var (bootId, lastBoot) = BootFacts();
			var entry = new WuHostEvent
			{
				EventUid = Guid.NewGuid().ToString("D"),
				Hostname = WuHostname.Normalize(_hostname()) ?? "UNKNOWN",
				LoggedAt = now,
				EventType = "reboot_initiated",
				ReleaseId = Math.Max(0, state.ReleaseId),
				Kb = WuEventRules.IsKb(state.Kb) ? state.Kb! : string.Empty,
				Result = result,
				ActorKind = "operator",
				InteractiveUser = _sessions.InteractiveSessionActive(),
				ApprovedBy = string.Empty,
				PolicyEtag = WuEventRules.EtagOrEmpty(state.Assignment.PolicyEtag),
				Reason = WuEventRules.MaskReason(TriggerRebootRequest),
			};
			// The event is added held, so it cannot be sent before the restart call's outcome is
			// known.
			_outbox.Add(entry, true);
			eventUid = entry.EventUid;
			// An existing initiation record is kept; otherwise this restart is recorded.
			state.Initiated ??= new WuRebootInitiation
			{
				EventUid = eventUid,
				At = now,
				Due = now,
				BootId = bootId,
				LastBoot = lastBoot,
				ActorKind = "operator",
				Mode = result,
				InteractiveUser = entry.InteractiveUser,
				ReleaseId = entry.ReleaseId,
				Kb = entry.Kb,
				PolicyEtag = entry.PolicyEtag,
				Trigger = TriggerRebootRequest,
			};
		}
		request.Phase = "rebooting";
		request.RestartAtUtc = now;
		// The report is held for the same reason: after a failed call it is removed, so the server
		// never sees a "rebooting" that did not happen.
		var report = Report(state, request, "rebooting", reason, hold: true);
		// The restart is counted toward the 24 h cap before the call and taken out again below if
		// the call fails.
		state.Restarts.Add(now);
		// Cancel must not race the restart call: the document is spent the moment the machine is asked to go down.
		MarkDone(state, request.ActionUid);
		// State is saved before the call because the process may not survive the restart, and the
		// next boot must find the request already in "rebooting".
		_store.Save(state);
		Event(3303, AuthEventLevel.Warning, $"Remote restart request {request.ActionUid}: restart initiated (mode {request.Mode}, reason {reason}).");
		var call = _executor.Restart(force, RestartMessage);
		if (call.Ok)
		{
			// After a successful call the report is freed here in memory. It is persisted by the
			// caller's next Save, which the call may not outlive; in that case Boot frees it after
			// the reboot.
			report.Hold = false;
			if (eventUid is not null)
			{
				_outbox!.Release(eventUid);
			}
			_logger.LogWarning("Remote restart {Uid}: Windows restarts now ({Mode}, {Reason}, {Method})", request.ActionUid, request.Mode, reason, call.Method);
			return;
		}
		// A restart call that failed is reported as shutdown_failed, not not_rebooted; the queued initiation event is withdrawn.
		if (eventUid is not null)
		{
			// Only the initiation record created here is cleared; an older one kept by ??= stays.
			_outbox!.Remove([eventUid]);
			if (state.Initiated?.EventUid == eventUid)
			{
				state.Initiated = null;
			}
		}
		// This Remove relies on `now` being the exact value added above.
		state.Restarts.Remove(now);
		state.RebootReports.Remove(report);
		// The request is already marked done, so the failed request is not started again from the
		// same document.
		Report(state, request, "failed", "shutdown_failed");
		Event(3305, AuthEventLevel.Error, $"Remote restart request {request.ActionUid} failed: the restart call failed (shutdown_failed, error {call.Error}).");
		_logger.LogError("Remote restart {Uid} failed: the restart call failed ({Method}, error {Error})", request.ActionUid, call.Method, call.Error);
		Finish(state);
	}

	private void Cancel(WuRebootState state, WuOperatorRequest request, string reason)
	{
		Report(state, request, "canceled", reason);
		Event(3306, AuthEventLevel.Info, $"Remote restart request {request.ActionUid} canceled ({reason}).");
		_logger.LogInformation("Remote restart {Uid} canceled ({Reason})", request.ActionUid, reason);
		// Marked done so that the cancelling document does not start the request again.
		MarkDone(state, request.ActionUid);
		Finish(state);
	}

	private void Refuse(WuRebootState state, PmRebootEntry entry, string reason, string why)
	{
		// A short-lived request carries only the uid and mode for the report; it is never stored
		// as the operator request.
		var request = new WuOperatorRequest { ActionUid = entry.ActionUid!, Mode = entry.Mode };
		Report(state, request, "failed", reason);
		Event(3307, AuthEventLevel.Warning, $"Remote restart request {entry.ActionUid} refused on this computer ({reason}).");
		_logger.LogWarning("Remote restart {Uid} refused: {Why}", entry.ActionUid, why);
		MarkDone(state, entry.ActionUid);
	}

	private void Finish(WuRebootState state)
	{
		if (state.OperatorRequest is not null)
		{
			MarkDone(state, state.OperatorRequest.ActionUid);
		}
		state.OperatorRequest = null;
	}

	private static bool Done(WuRebootState state, string? uid)
		=> uid is not null && state.DoneActions.Contains(uid, StringComparer.Ordinal);

	private static void MarkDone(WuRebootState state, string? uid)
	{
		if (uid is null || state.DoneActions.Contains(uid, StringComparer.Ordinal))
		{
			return;
		}
		state.DoneActions.Add(uid);
		if (state.DoneActions.Count > MaxDoneActions)
		{
			// The oldest uids drop first. A uid pushed out beyond 200 could start again if a
			// current document still lists it.
			state.DoneActions.RemoveRange(0, state.DoneActions.Count - MaxDoneActions);
		}
	}

	/// <summary>Queue a reboot state report for the server; the oldest ones drop beyond the cap.</summary>
	private WuRebootReport Report(WuRebootState state, WuOperatorRequest request, string stateName, string? reason, bool hold = false)
	{
		// The sequence number increases per request so the server can order the state reports of
		// one action.
		request.ReportSeq++;
		var report = new WuRebootReport
		{
			Hold = hold,
			Report = new PmRebootStateReport
			{
				ActionUid = request.ActionUid,
				Hostname = WuHostname.Normalize(_hostname()),
				State = stateName,
				ReportSeq = request.ReportSeq,
				AtUtc = PmRebootProtocol.Time(_time.GetUtcNow()),
				DueUtc = stateName is "countdown" or "postponed" && request.DueUtc is { } due ? PmRebootProtocol.Time(due) : null,
				PostponesUsed = request.PostponesUsed,
				PostponedMinutes = request.PostponedMinutes,
				InteractiveUser = _sessions.InteractiveSessionActive(),
				Reason = reason,
			},
		};
		state.RebootReports.Add(report);
		if (state.RebootReports.Count > MaxPendingReports)
		{
			// Beyond 200 the oldest reports are dropped unsent, held ones included.
			state.RebootReports.RemoveRange(0, state.RebootReports.Count - MaxPendingReports);
		}
		return report;
	}

	private static void ReleaseHeld(WuRebootState state)
	{
		foreach (var report in state.RebootReports)
		{
			report.Hold = false;
		}
	}

	/// <summary>The pending derived reports, oldest first, at most <paramref name="max"/> — for the ACK<c>reboot_states</c> sample.</summary>
	public async Task<IReadOnlyList<PmRebootStateReport>> PendingAsync(int max, CancellationToken ct)
	{
		await _store.Lock.WaitAsync(ct);
		try
		{
			// Held reports are left out, so a rebooting report is never sampled before its
			// outcome.
			return _store.Load().RebootReports.Where(report => !report.Hold && report.Report is not null).Select(report => report.Report!).Take(max).ToList();
		}
		finally
		{
			_store.Lock.Release();
		}
	}

	/// <summary>Drop exactly the pending reports the server acknowledged — held reports and reports with other keys survive.</summary>
	public async Task AcknowledgeAsync(IEnumerable<string> keys, CancellationToken ct)
	{
		var drop = new HashSet<string>(keys ?? [], StringComparer.Ordinal);
		// An empty acknowledgement returns before taking the lock.
		if (drop.Count == 0)
		{
			return;
		}
		await _store.Lock.WaitAsync(ct);
		try
		{
			var state = _store.Load();
			// Held reports survive even when their key is listed.
			if (state.RebootReports.RemoveAll(report => !report.Hold && report.Report is not null && drop.Contains(PmRebootReportRules.Key(report.Report))) > 0)
			{
				_store.Save(state);
			}
		}
		finally
		{
			_store.Lock.Release();
		}
	}

	/// <summary>Apply a tray user's answer to the operator's restart request.</summary>
	public async Task<RebootCommandResponse> HandleAsync(string command, int minutes, WuPipeCaller caller, CancellationToken ct)
	{
		// A caller the pipe layer refused gets the same not_allowed code as other denials, so the
		// reason is not revealed.
		if (caller is null || caller.Refusal is not null)
		{
			return RebootCommandResponse.Refused("not_allowed");
		}
		// A bounded wait keeps the caller's pipe read from timing out; a busy store answers not_allowed.
		if (!await _store.Lock.WaitAsync(CommandLockWait, ct))
		{
			return RebootCommandResponse.Refused("not_allowed");
		}
		try
		{
			var state = _store.Load();
			var request = state.OperatorRequest;
			// Waiting, rebooting and idle requests all answer no_request.
			if (request is null || request.Phase is not ("countdown" or "postponed"))
			{
				return RebootCommandResponse.Refused("no_request");
			}
			// On a server SKU only an administrator or a holder of the shutdown privilege may answer.
			if (ServerSku() && !caller.Administrator && !caller.ShutdownPrivilege)
			{
				return RebootCommandResponse.Refused("not_allowed");
			}
			var response = command switch
			{
				"REBOOT_NOW" => RestartNow(state, request),
				"REBOOT_POSTPONE:" => Postpone(state, request, minutes),
				_ => RebootCommandResponse.Refused("not_allowed"),
			};
			_logger.LogInformation("{Command} from {UserSid} (session {Session}): {Result}", command, caller.UserSid, caller.SessionId, response.Code);
			// Saved even when refused; Restart may already have saved its own changes.
			_store.Save(state);
			Publish(state);
			return response;
		}
		finally
		{
			_store.Lock.Release();
		}
	}

	private RebootCommandResponse RestartNow(WuRebootState state, WuOperatorRequest request)
	{
		Event(3302, AuthEventLevel.Info, $"Remote restart request {request.ActionUid}: restart now by the user.");
		Restart(state, request, "user_restart_now");
		// A restart that could not start is refused, never ok.
		return state.OperatorRequest?.Phase == "rebooting"
			? new RebootCommandResponse { Ok = true, Code = "ok", AtUtc = _time.GetUtcNow() }
			: RebootCommandResponse.Refused("not_allowed");
	}

	private RebootCommandResponse Postpone(WuRebootState state, WuOperatorRequest request, int minutes)
	{
		if (request.Mode == "forced")
		{
			return RebootCommandResponse.Refused("forced");
		}
		// Both limits apply together. For example, with 3 postpones and 60 min, using 2 postpones
		// of 30 min each leaves 0 minutes, so a third is refused.
		if (request.PostponesUsed >= request.MaxPostpones)
		{
			return RebootCommandResponse.Refused("postpone_limit");
		}
		var left = request.MaxPostponeMinutes - request.PostponedMinutes;
		if (left <= 0)
		{
			return RebootCommandResponse.Refused("postpone_limit");
		}
		// Only up to what is left; anything outside is a bad request.
		if (minutes is < 1 || minutes > left)
		{
			return RebootCommandResponse.Refused("invalid_minutes");
		}
		var now = _time.GetUtcNow();
		request.PostponesUsed++;
		request.PostponedMinutes += minutes;
		// A postpone counts from now, not from the old due time, so an early postpone gives up the
		// rest of the running countdown.
		request.DueUtc = now.AddMinutes(minutes);
		request.Phase = "postponed";
		Report(state, request, "postponed", null);
		Event(3301, AuthEventLevel.Info, $"Remote restart request {request.ActionUid} postponed by the user: {minutes} min, postpones {request.PostponesUsed}/{request.MaxPostpones}, new due {PmRebootProtocol.Time(request.DueUtc.Value)} UTC.");
		return new RebootCommandResponse { Ok = true, Code = "ok", AtUtc = request.DueUtc };
	}

	/// <summary>The published status for the tray, nothing when the operator document is no longer pending.</summary>
	public RebootTrayStatus? Status()
	{
		var published = _status;
		if (published is not null)
		{
			// An empty status, with a null State, is stored so the store is not loaded again, but
			// it is returned to the tray as null.
			return published.State is null ? null : published;
		}
		var state = _store.Load();
		// Only the first builder publishes; a concurrent Publish that has already set a status is
		// not overwritten.
		Interlocked.CompareExchange(ref _status, Build(state), null);
		return _status!.State is null ? null : _status;
	}

	private void Publish(WuRebootState state) => _status = Build(state);

	private RebootTrayStatus Build(WuRebootState state)
	{
		var request = state.OperatorRequest;
		// A waiting request shows nothing, because the Windows Update countdown owns the dialog.
		if (request is null || request.Phase == PhaseWaiting)
		{
			return new RebootTrayStatus();
		}
		var counting = request.Phase is "countdown" or "postponed";
		var left = Math.Max(0, request.MaxPostponeMinutes - request.PostponedMinutes);
		var postponesLeft = Math.Max(0, request.MaxPostpones - request.PostponesUsed);
		var canPostpone = counting && request.Mode == "graceful" && postponesLeft > 0 && left > 0;
		return new RebootTrayStatus
		{
			State = request.Phase,
			Mode = request.Mode,
			DueUtc = request.DueUtc,
			CanRestartNow = counting,
			CanPostpone = canPostpone,
			PostponesLeft = request.Mode == "graceful" ? postponesLeft : 0,
			PostponeMinutesLeft = request.Mode == "graceful" ? left : 0,
			PostponeSteps = canPostpone ? [.. PmRebootProtocol.PostponeSteps.Select(step => Math.Min(step, left)).Distinct()] : [],
		};
	}

	private (int? BootId, DateTimeOffset? LastBoot) BootFacts()
		=> (_registry.GetDword("SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\\PrefetchParameters", "BootId"), _probe.LastBootTime());

	/// <summary>
	/// False on every doubt: a missing fact must never read as a reboot. A changed <c>BootId</c> decides when both values are
	/// known; otherwise the last boot time must lie more than a minute after the one recorded with the request.
	/// </summary>
	private static bool Rebooted(WuOperatorRequest request, int? bootId, DateTimeOffset? lastBoot)
	{
		// Two known BootId values decide alone, so an unchanged BootId wins over a moved boot
		// time.
		if (bootId is { } now && request.BootId is { } before && now != before)
		{
			return true;
		}
		if (bootId is not null && request.BootId is not null)
		{
			return false;
		}
		// The one minute margin absorbs jitter in the reported boot time. For example, a recorded
		// 08:00:00 against a read 08:00:40 is not a reboot.
		return lastBoot is { } after && request.LastBoot is { } at && after > at.AddMinutes(1);
	}

	private bool ServerSku() => (_registry.GetString("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "InstallationType") ?? string.Empty).StartsWith("Server", StringComparison.OrdinalIgnoreCase);

	/// <summary>The same check as the inventory collector (<see cref="WuInventoryCollector.RunsPmServer"/>).</summary>
	private bool RunsPmServer(string? serverIp) => WuInventoryCollector.RunsPmServer(_registry, _probe, serverIp);

	private void Event(int id, AuthEventLevel level, string text) => _events.Write(id, level, text);
}
