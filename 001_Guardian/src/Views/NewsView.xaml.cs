using System.Windows.Controls;

namespace Guardian.Views;

public partial class NewsView : UserControl
{
    public NewsView() => InitializeComponent();
}
