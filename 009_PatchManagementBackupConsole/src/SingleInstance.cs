namespace Patch.Management.BackupConsole;

using System;
using System.Threading;
using Patch.Management.BackupConsole.ViewModels;

/// <summary>
/// One instance per session and per console mode, and the channel that brings the running one back up.
/// </summary>
/// <remarks>
/// The names carry the mode, so the user's own backup console and the server console can run side by side in one session.
/// A second launch of the same mode signals the running instance to show itself and ends.
/// </remarks>
internal sealed class SingleInstance : IDisposable
{
	private readonly Mutex _mutex;
	private readonly EventWaitHandle _show;
	private RegisteredWaitHandle? _wait;

	private SingleInstance(Mutex mutex, EventWaitHandle show)
	{
		_mutex = mutex;
		_show = show;
	}

	/// <summary>
	/// For example Local\GaldaTro.PatchManagement.BackupConsole.Server; Local\ limits the name to
	/// this session.
	/// </summary>
	private static string Name(ConsoleMode mode) => @"Local\GaldaTro.PatchManagement.BackupConsole." + mode;

	/// <summary>Claims the name of the mode, or <c>null</c> when an instance of it is already running.</summary>
	public static SingleInstance? TryClaim(ConsoleMode mode)
	{
		// The event is opened before the mutex, so a second launch can signal even while the first
		// is still starting.
		var show = new EventWaitHandle(false, EventResetMode.AutoReset, Name(mode) + ".Show");
		var mutex = new Mutex(true, Name(mode), out var owner);
		if (owner)
		{
			return new SingleInstance(mutex, show);
		}
		// Wakes the running instance; auto-reset lets one wait take each signal.
		show.Set();
		show.Dispose();
		mutex.Dispose();
		return null;
	}

	/// <summary>Waits, in an ordinary thread of the pool, for the second launch asking to show the running one.</summary>
	public void Listen(Action onShow) =>
		_wait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => onShow(), null, -1, false);

	public void Dispose()
	{
		// The wait is unregistered before the event is disposed so the callback cannot fire on a
		// closed handle.
		_wait?.Unregister(null);
		_show.Dispose();
		try
		{
			// Only the thread that created the mutex can release it; Dispose runs from Main, which
			// is that thread.
			_mutex.ReleaseMutex();
		}
		catch (ApplicationException)
		{
			// The mutex is not owned by this thread.
		}
		_mutex.Dispose();
	}
}
