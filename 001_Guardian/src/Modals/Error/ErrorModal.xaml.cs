using System.Windows;
using System.Windows.Controls;

namespace Guardian.Modals.Error;

public partial class ErrorModal : UserControl
{
    /// <summary>
    /// Whether the modal is shown.
    /// </summary>
    public bool IsShown
    {
        get => (bool)GetValue(IsShownProperty);
        set => SetValue(IsShownProperty, value);
    }

    // Dependency property so it can be updated in the mainwindow
    public static readonly DependencyProperty IsShownProperty =
        DependencyProperty.Register("IsShown", typeof(bool), typeof(ErrorModal),
            new UIPropertyMetadata(false, IsShownChangedCallback));

    // Show or collapse if triggered
    public static void IsShownChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if ((bool)e.NewValue)
        {
            ((ErrorModal)d).Show();
        }
        else
        {
            ((ErrorModal)d).Hide();
        }
    }

    /// <summary>
    /// The element disabled while the modal is shown.
    /// </summary>
    public UIElement OverlayOn
    {
        get => (UIElement)GetValue(OverlayOnProperty);
        set => SetValue(OverlayOnProperty, value);
    }

    // Dependency property so it can be updated in the mainwindow
    public static readonly DependencyProperty OverlayOnProperty =
        DependencyProperty.Register("OverlayOn", typeof(UIElement), typeof(ErrorModal),
            new UIPropertyMetadata(null));

    // Whether the overlaid element was enabled before the modal was shown
    private bool _parentWasEnabled = true;

    public ErrorModal()
    {
        InitializeComponent();
        // Starts hidden; only the IsShown callback makes it visible.
        Visibility = Visibility.Collapsed;
    }

    // Display
    public void Show()
    {
        // Pull the bound value before reading it, since the callback can fire before the binding
        // has updated.
        GetBindingExpression(OverlayOnProperty)?.UpdateTarget();

        // Showing without an element to disable fails loudly rather than leaving the content
        // behind usable.
        if (OverlayOn == null)
        {
            throw new InvalidOperationException("Required properties are not bound to the model.");
        }

        Visibility = Visibility.Visible;
        // Remember the prior state so Hide restores it rather than enabling an element that was
        // disabled on purpose.
        _parentWasEnabled = OverlayOn.IsEnabled;
        OverlayOn.IsEnabled = false;
    }

    // Hide
    private void Hide()
    {
        Visibility = Visibility.Collapsed;
        // Hide assumes Show ran first with OverlayOn set. It is reached when IsShown goes from
        // true to false.
        OverlayOn.IsEnabled = _parentWasEnabled;
    }
}
