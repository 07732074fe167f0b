using System.Windows.Controls;
using System.Windows.Input;

namespace Guardian.Modals.ConnectionTest;

public partial class ConnectionTestModal : UserControl
{
    public ConnectionTestModal()
    {
        InitializeComponent();
        Loaded += (_, _) => Keyboard.Focus(HostBox);
    }
}
