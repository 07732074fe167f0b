/*
 * Code-behind for a tray balloon that shows a message. For error messages it replaces the status
 * icon text and brush, and it can offer an optional action. With an action, the whole body shows a
 * hand cursor and a click on it runs the action; a button carrying actionText appears only when
 * that text is non-empty. Every close path asks the parent taskbar icon to close the balloon.
 */
using System.Windows;
using System.Windows.Input;
using H.NotifyIcon;
using H.NotifyIcon.Core;

namespace Guardian.SystemTray;

public partial class TrayBalloon
{
	public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register(
		nameof(BalloonText),
		typeof(string),
		typeof(TrayBalloon),
		new FrameworkPropertyMetadata(string.Empty));

	private readonly Action? _action;

	public TrayBalloon(string text, MessageType messageType, string? actionText, Action? action)
	{
		InitializeComponent();

		BalloonText = text;
		_action = action;

		if (messageType == MessageType.Error)
		{
			StatusIcon.Text = "\uE783";
			// SetResourceReference keeps the foreground bound to the ErrorBrush resource, so
			// replacing that resource later updates the icon.
			StatusIcon.SetResourceReference(ForegroundProperty, "ErrorBrush");
		}

		if (action is not null)
		{
			Cursor = Cursors.Hand;

			if (!string.IsNullOrEmpty(actionText))
			{
				ActionButton.Content = actionText;
				ActionButton.Visibility = Visibility.Visible;
			}
		}
	}

	public string BalloonText
	{
		get => (string)GetValue(BalloonTextProperty);
		set => SetValue(BalloonTextProperty, value);
	}

	/// <summary>
	/// Reading the balloon is what cancels its close timer: a balloon under
	/// the cursor is a balloon someone might press, and one that vanished
	/// mid-reach would be a miss.
	/// </summary>
	private void OnMouseEnter(object sender, MouseEventArgs e) =>
		TaskbarIcon.GetParentTaskbarIcon(this)?.ResetBalloonCloseTimer();

	private void OnBodyClick(object sender, MouseButtonEventArgs e)
	{
		if (_action is null)
		{
			return;
		}

		// Marking the event handled stops the click from routing further once the action runs.
		e.Handled = true;
		RunAction();
	}

	private void OnActionClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		RunAction();
	}

	private void OnCloseClick(object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		Close();
	}

	private void RunAction()
	{
		// Closing happens first, so the balloon is already dismissed even if the action throws.
		Close();
		_action?.Invoke();
	}

	/// <summary>
	/// Does nothing when the balloon has no parent taskbar icon.
	/// </summary>
	private void Close() => TaskbarIcon.GetParentTaskbarIcon(this)?.CloseBalloon();
}
