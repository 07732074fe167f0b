using System.Windows.Controls;

namespace Guardian.Views;

public partial class ProtectionView : UserControl
{
    public ProtectionView() => InitializeComponent();
}
