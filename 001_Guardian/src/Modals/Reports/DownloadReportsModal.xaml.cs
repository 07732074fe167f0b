using System.Windows.Controls;

namespace Guardian.Modals.Reports;

public partial class DownloadReportsModal : UserControl
{
    public DownloadReportsModal() => InitializeComponent();
}
