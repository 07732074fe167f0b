using System.Windows.Controls;

namespace Guardian.Views;

public partial class OverviewView : UserControl
{
    public OverviewView() => InitializeComponent();
}
