using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Helpers;
using Guardian.Stores.Interfaces;

namespace Guardian.ViewModels;

/// <summary>
/// Binds the notification mute control to its store. Everything else is the
/// store's job; this only translates its state into display text.
/// </summary>
public sealed partial class NotificationMuteViewModel : ViewModelBase
{
    private readonly INotificationMuteStore _store;

    // True only while OnClockTick is subscribed.
    private bool _followsClock;

    [ObservableProperty]
    private bool _isMuted;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private string _remainingText = string.Empty;

    public NotificationMuteViewModel(INotificationMuteStore store)
    {
        _store = store;
        // Dispose removes this handler; otherwise the store keeps the view model alive.
        _store.PropertyChanged += OnStoreChanged;

        Update();
    }

    public string ToggleText => IsMuted ? "Resume notifications" : "Mute notifications for 24 hours";

    [RelayCommand]
    private void Toggle()
    {
        // Reads the store rather than IsMuted, so the toggle acts on the store's current state.
        if (_store.IsMuted)
        {
            _store.Resume();
        }
        else
        {
            _store.Mute();
        }
    }

    [RelayCommand]
    private void Mute() => _store.Mute();

    [RelayCommand]
    private void Resume() => _store.Resume();

    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        Update();
    }

    private void OnClockTick(object? sender, EventArgs e)
    {
        Update();
    }

    private void Update()
    {
        var until = _store.MutedUntilUtc;

        // Muted means exactly that a deadline is set.
        IsMuted = until.HasValue;

        if (until is { } deadline)
        {
            var now = DateTime.UtcNow;

            RemainingText = MuteText.Remaining(deadline, now);
            StatusText = MuteText.Status(deadline, now);
        }
        else
        {
            RemainingText = string.Empty;
            StatusText = string.Empty;
        }

        // A mute shows a "left" countdown; without one there is nothing to tick,
        // so the shared timer is not kept alive for the control.
        FollowClock(until.HasValue);
    }

    private void FollowClock(bool follow)
    {
        // Update runs on every tick and store change. This guard keeps OnClockTick subscribed at
        // most once, so one unsubscribe removes it.
        if (follow == _followsClock)
        {
            return;
        }

        _followsClock = follow;

        if (follow)
        {
            UiClock.Tick += OnClockTick;
        }
        else
        {
            UiClock.Tick -= OnClockTick;
        }
    }

    public override void Dispose()
    {
        _store.PropertyChanged -= OnStoreChanged;
        // UiClock.Tick is static and would keep this instance alive and updating after disposal.
        FollowClock(false);

        base.Dispose();
    }

    partial void OnIsMutedChanged(bool value)
    {
        OnPropertyChanged(nameof(ToggleText));
    }
}
