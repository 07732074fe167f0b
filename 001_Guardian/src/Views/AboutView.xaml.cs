using System.Windows.Controls;

namespace Guardian.Views;

public partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();
}
