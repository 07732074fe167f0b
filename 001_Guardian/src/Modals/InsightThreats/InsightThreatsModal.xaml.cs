/*
 * Code-behind for the threats modal: builds its XAML, then moves keyboard focus to the first
 * focusable element once loaded.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Guardian.Modals.InsightThreats;

public partial class InsightThreatsModal : UserControl
{
    public InsightThreatsModal()
    {
        this.InitializeComponent();
        Loaded += (_, _) => this.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
    }
}
