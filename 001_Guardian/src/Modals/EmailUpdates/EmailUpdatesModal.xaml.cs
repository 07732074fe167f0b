using System.Windows;
using System.Windows.Controls;
using Guardian.Modals.EmailUpdates.ViewModel;

namespace Guardian.Modals.EmailUpdates;

public partial class EmailUpdatesModal : UserControl
{
    /// <summary>The saving step; Next on the summary moves there and the view model saves.</summary>
    private const int LastTab = 5;

    public EmailUpdatesModal() => InitializeComponent();

    /// <summary>
    /// Runs before the Next command: the step is left only when the view model allows it. A
    /// refused step is held by the view model, so the command that follows does nothing.
    /// </summary>
    private void OnNext(object sender, RoutedEventArgs e)
    {
        if (DataContext is EmailUpdatesModalViewModel vm && vm.ActiveTab < LastTab && vm.CanLeaveStep(vm.ActiveTab))
            vm.ActiveTab++;
    }

    /// <summary>The wizard has closed, however it closed: a late test result starts nothing more.</summary>
    private void OnUnloaded(object sender, RoutedEventArgs e) => (DataContext as EmailUpdatesModalViewModel)?.MarkClosed();
}
