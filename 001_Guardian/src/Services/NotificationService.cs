/*
 * Holds observable toast state. Show sets the message and makes it visible, and a dispatcher timer
 * hides it five seconds after the latest Show.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Guardian.Services.Interfaces;

namespace Guardian.Services;

public partial class NotificationService : ObservableObject, INotificationService
{
    private static readonly TimeSpan VisibleFor = TimeSpan.FromSeconds(5);
    private readonly System.Windows.Threading.DispatcherTimer _hideTimer;
    
    [ObservableProperty]
    private string _message = string.Empty;

    [ObservableProperty]
    private bool _isVisible;

    public NotificationService()
    {
        _hideTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = VisibleFor
        };
        // Stops the timer so that each Show hides only once, then clears visibility. Message keeps
        // its last text.
        _hideTimer.Tick += (_, _) =>
        {
            _hideTimer.Stop();
            IsVisible = false;
        };
    }

    public void Show(string message)
    {
        // A null or blank message is ignored, and any current message and timer are left as they
        // are.
        if (string.IsNullOrWhiteSpace(message)) return;

        Message = message;
        IsVisible = true;

        // restart timer so it hides after the new message
        _hideTimer.Stop();
        // Stopping before starting resets the countdown, so a second message gets its own full
        // five seconds.
        _hideTimer.Start();
    }
}
