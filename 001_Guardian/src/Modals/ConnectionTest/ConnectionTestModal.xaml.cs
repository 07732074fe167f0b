using System.Windows.Controls;

namespace Guardian.Modals.ConnectionTest;

public partial class ConnectionTestModal : UserControl
{
    public ConnectionTestModal() => InitializeComponent();
}
