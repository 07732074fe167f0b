using System.Windows.Controls;

namespace Guardian.Views;

public partial class ComputersView : UserControl
{
    public ComputersView() => InitializeComponent();
}
