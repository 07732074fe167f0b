/*
 * WPF user-control code-behind that moves keyboard focus to SourceBox once the control has loaded.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace Guardian.Modals.GuardianLogs;

public partial class GuardianLogsModal : UserControl
{
    public GuardianLogsModal()
    {
        InitializeComponent();
        Loaded += (_, _) => Keyboard.Focus(SourceBox);
    }
}
