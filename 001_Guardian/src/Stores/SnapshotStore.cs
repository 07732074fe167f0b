using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService;
using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Stores.Interfaces;

namespace Guardian.Stores;

/// <summary>
/// Holds the server's view of the workstation and keeps it current.
///
/// Freshness is two transports with one consumer. The event stream delivers
/// the server's version as it changes, and the whole-snapshot requests each
/// change triggers are coalesced so a burst of events costs one hardware
/// survey rather than one per event. Beneath it sits a periodic timer that
/// is the fallback whenever the stream is absent, including while the
/// service is being upgraded. A view subscribes to <see cref="Changed"/> or
/// reads <see cref="Current"/>; it does not know which transport is carrying
/// the load.
/// </summary>
public sealed partial class SnapshotStore : ObservableObject, ISnapshotStore, IDisposable
{
	/// <summary>
	/// Polling runs only while the event stream is disconnected.
	/// </summary>
	private static readonly TimeSpan FallbackPoll = TimeSpan.FromSeconds(60);

	private readonly IServerServiceClient _client;
	private readonly Dispatcher _dispatcher;
	private readonly SemaphoreSlim _gate = new(1, 1);
	private readonly CancellationTokenSource _lifetime = new();
	private string? _etag;

	/// <summary>
	/// The version whose snapshot is currently held. Read from the event
	/// stream thread to suppress a notification nobody needs and a request
	/// that would cost a hardware survey to learn nothing new.
	/// </summary>
	private string? _heldVersion;

	/// <summary>
	/// Versions the server has announced beyond <see cref="_heldVersion"/>.
	/// A count rather than a dirty bit: a survey writes its cache more than
	/// once, so one request can complete while another is already owed.
	/// Between them the two are collapsed into the waiter.
	/// </summary>
	private long _requested;
	private long _completed;

	[ObservableProperty]
	private GuiSnapshot? _current;

	[ObservableProperty]
	private DateTime? _checkedAtUtc;

	/// <summary>True while the server is streaming change notifications.</summary>
	[ObservableProperty]
	private bool _isLive;

	[ObservableProperty]
	private bool _isReachable = true;

	/// <summary>
	/// The service answers but predates this console, so the snapshot is
	/// decoded under a guessed schema rather than the one the build speaks.
	/// Held outside <see cref="IsReachable"/> because the service is up and
	/// a banner saying otherwise would send support after the wrong fault;
	/// <see cref="SystemStateEvaluator"/> forces the attention state instead.
	/// </summary>
	[ObservableProperty]
	private bool _serverNeedsUpdate;

	[ObservableProperty]
	private string? _lastError;

	public event EventHandler? Changed;

	/// <summary>
	/// Set from the stream's thread and read from the UI's; volatile keeps a
	/// fetch already in flight from resignaling its own result once the
	/// console has dropped out of the foreground.
	/// </summary>
	private volatile bool _live;

	private int _started;

	public SnapshotStore(IServerServiceClient client)
	{
		_client = client;
		_dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
	}

	public void Start()
	{
		// Start may be called repeatedly; only the first call launches the stream, the poll and
		// the initial fetch.
		if (Interlocked.Exchange(ref _started, 1) == 1)
		{
			return;
		}

		CancellationToken token = _lifetime.Token;
		_ = Task.Run(() => RunEventsAsync(token), token);
		_ = Task.Run(() => RunFallbackPollAsync(token), token);
		_ = Task.Run(() => FetchAsync(token), token);
	}

	public async Task RefreshAsync(CancellationToken cancellationToken = default)
	{
		using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
		// Either the caller's token or disposal of the store cancels the refresh.
		await Task.Run(() => FetchAsync(linked.Token), linked.Token).ConfigureAwait(false);
	}

	private async Task RunEventsAsync(CancellationToken cancellationToken)
	{
		try
		{
			await foreach (string version in _client.EventsStreamAsync(OnStreamConnectionChanged, cancellationToken).ConfigureAwait(false))
			{
				string? held = Volatile.Read(ref _heldVersion);
				// An empty version is never treated as already held, so an unversioned event
				// always triggers a fetch.
				if (version.Length > 0 && version == held)
				{
					continue;
				}

				await FetchAsync(cancellationToken).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
	}

	private void OnStreamConnectionChanged(bool connected)
	{
		_live = connected;
		Post(() => IsLive = connected);
		// A fresh connection may have missed changes made while disconnected, so it fetches once
		// at once.
		if (connected)
		{
			_ = FetchAsync(_lifetime.Token);
		}
	}

	private async Task RunFallbackPollAsync(CancellationToken cancellationToken)
	{
		using PeriodicTimer timer = new PeriodicTimer(FallbackPoll);
		try
		{
			while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
			{
				// While the stream is live the tick is skipped but the timer keeps running, so
				// polling resumes within 60 seconds of a disconnect.
				if (_live)
				{
					continue;
				}

				await FetchAsync(cancellationToken).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
	}

	/// <summary>
	/// Asks the server for the snapshot. Calls that arrive while a fetch runs are collapsed into
	/// one more fetch after it: each call draws a number from <see cref="_requested"/>, and a call
	/// whose number a finished fetch already covered returns at once. A transport failure is not
	/// thrown; it is held in <see cref="IsReachable"/> and <see cref="LastError"/>.
	/// </summary>
	private async Task FetchAsync(CancellationToken cancellationToken)
	{
		long ticket = Interlocked.Increment(ref _requested);
		await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			if (Interlocked.Read(ref _completed) >= ticket)
			{
				return;
			}

			// Every call made before this point is answered by this fetch.
			long covers = Interlocked.Read(ref _requested);
			try
			{
				(GuiSnapshot? snapshot, string? etag) = await _client.GetSnapshotAsync(_etag, cancellationToken).ConfigureAwait(false);
				_etag = etag;
				if (snapshot is not null)
				{
					Volatile.Write(ref _heldVersion, snapshot.Version);
				}

				DateTime now = DateTime.UtcNow;
				Post(() =>
				{
					// A 304 keeps the snapshot already held.
					if (snapshot is not null)
					{
						Current = snapshot;
					}

					CheckedAtUtc = now;
					IsReachable = true;
					ServerNeedsUpdate = false;
					LastError = null;
					Changed?.Invoke(this, EventArgs.Empty);
				});
			}
			catch (Exception ex) when (ex is ServerUnreachableException or HttpRequestException or IOException or System.Text.Json.JsonException
				|| (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested))
			{
				// A server without the snapshot route, or one whose snapshot does not decode,
				// answers but is older than this console.
				bool tooOld = ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.NotFound }
					|| ex.InnerException is System.Text.Json.JsonException;
				string message = ex is ServerUnreachableException ? ex.Message : "The server service did not answer.";
				Post(() =>
				{
					IsReachable = false;
					ServerNeedsUpdate = tooOld;
					LastError = message;
					Changed?.Invoke(this, EventArgs.Empty);
				});
			}

			Interlocked.Exchange(ref _completed, covers);
		}
		finally
		{
			_gate.Release();
		}
	}

	/// <summary>
	/// Marshals back to the view layer. A snapshot that lands after the
	/// window closed is dropped rather than queued against a dead dispatcher.
	/// </summary>
	private void Post(Action action)
	{
		// Also stops work being queued during application shutdown.
		if (_dispatcher.HasShutdownStarted)
		{
			return;
		}

		// Fire-and-forget: a background thread never waits on the UI thread.
		_ = _dispatcher.InvokeAsync(action, DispatcherPriority.DataBind);
	}

	public void Dispose()
	{
		// Ends the stream, the poll and any fetch in flight; none of them can be restarted,
		// because Start stays latched.
		_lifetime.Cancel();
	}
}
