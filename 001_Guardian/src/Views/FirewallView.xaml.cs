using System.Windows.Controls;

namespace Guardian.Views;

public partial class FirewallView : UserControl
{
    public FirewallView() => InitializeComponent();
}
