using System.Windows;

namespace IRIS.Views
{
    /// <summary>
    /// Interaction logic for ScanReport.xaml
    /// </summary>
    public partial class ScanReport : System.Windows.Window
    {
        public ScanReport()
        {
            InitializeComponent();
            // MainWindowViewModel finds an open report by this name.
            Name = nameof(ScanReport);
        }

        /// <summary>
        /// Closing only dismisses the report; nothing is returned to the caller.
        /// </summary>
        private void OnClickOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
