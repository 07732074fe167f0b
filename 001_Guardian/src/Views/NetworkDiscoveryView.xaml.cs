using System.Windows.Controls;

namespace Guardian.Views;

public partial class NetworkDiscoveryView : UserControl
{
    public NetworkDiscoveryView() => InitializeComponent();
}
