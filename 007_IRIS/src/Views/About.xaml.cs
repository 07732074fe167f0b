using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace IRIS.Views
{
    /// <summary>
    ///     Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        #region Public Constructors

        /// <summary>
        ///     About xaml window behavior prior information
        /// </summary>
        public About()
        {
            InitializeComponent();
        }

        /// <summary>
        ///     On click function for link to the page!
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link in the default browser; Handled stops the hyperlink from navigating
            // inside the window.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        #endregion Public Constructors
    }
}
