using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Stores.Interfaces;

namespace Guardian.Stores;

/// <summary>
/// Persists the suppression window in the console settings rather than the
/// router policy. Muting is a personal preference for this workstation and
/// must not change the rules administrators set for everyone else.
/// </summary>
public sealed class NotificationMuteStore : ObservableObject, INotificationMuteStore
{
	/// <summary>
	/// A mute never lasts longer than this; the constructor clamps stored expiries to it.
	/// </summary>
	private static readonly TimeSpan MuteDuration = TimeSpan.FromHours(24);

	private readonly IConsoleSettingsStore _settings;
	private readonly DispatcherTimer _expiryTimer;

	public NotificationMuteStore(IConsoleSettingsStore settings)
	{
		_settings = settings;
		// Without an application (for example in tests), the timer runs on the constructing
		// thread's dispatcher.
		_expiryTimer = new DispatcherTimer(DispatcherPriority.Normal, Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher);
		_expiryTimer.Tick += OnExpiryTimer;

		// A window from a clock the machine no longer believes, or one that
		// has already passed, is treated as not muted and cleared so the
		// settings file does not accumulate stale expiries.
		var until = ToUtc(_settings.NotificationsMutedUntilUtc);
		var now = DateTime.UtcNow;
		if (until is null || until <= now)
		{
			if (_settings.NotificationsMutedUntilUtc is not null)
			{
				_settings.NotificationsMutedUntilUtc = null;
			}
			return;
		}

		// Example: a stored expiry 30 hours ahead after the clock went back is cut to now plus 24
		// hours.
		if (until.Value - now > MuteDuration)
		{
			// A changed local clock must not extend a mute beyond what this
			// console grants.
			_settings.NotificationsMutedUntilUtc = now + MuteDuration;
		}

		ArmTimer();
	}

	public TimeSpan Duration => MuteDuration;

	public DateTime? MutedUntilUtc => IsMuted ? ToUtc(_settings.NotificationsMutedUntilUtc) : null;

	/// <summary>
	/// Computed from the stored time on every read, so it turns false at expiry even before the
	/// timer fires.
	/// </summary>
	public bool IsMuted => ToUtc(_settings.NotificationsMutedUntilUtc) is { } until && DateTime.UtcNow < until;

	public void Mute()
	{
		_settings.NotificationsMutedUntilUtc = DateTime.UtcNow + MuteDuration;
		ArmTimer();
		RaiseChanged();
	}

	public void Resume()
	{
		// Stopping first means a pending tick cannot resume again after the user has already
		// resumed.
		_expiryTimer.Stop();
		if (_settings.NotificationsMutedUntilUtc is null)
		{
			return;
		}

		_settings.NotificationsMutedUntilUtc = null;
		RaiseChanged();
	}

	private void ArmTimer()
	{
		_expiryTimer.Stop();
		if (ToUtc(_settings.NotificationsMutedUntilUtc) is not { } until)
		{
			return;
		}

		var remaining = until - DateTime.UtcNow;
		// An expiry already past gets a zero interval, so the tick fires at the next dispatcher
		// pass.
		_expiryTimer.Interval = remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
		_expiryTimer.Start();
	}

	private void OnExpiryTimer(object? sender, EventArgs e)
	{
		_expiryTimer.Stop();
		if (IsMuted)
		{
			// Clock drift between dispatcher ticks: come back at the real time.
			ArmTimer();
			return;
		}

		Resume();
	}

	private void RaiseChanged()
	{
		OnPropertyChanged(nameof(IsMuted));
		OnPropertyChanged(nameof(MutedUntilUtc));
	}

	/// <summary>
	/// A value read back from JSON without a kind is taken as UTC, not local time, so the expiry
	/// does not shift by the zone offset.
	/// </summary>
	private static DateTime? ToUtc(DateTime? value) =>
		value is { } date
			? (date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime())
			: null;
}
