using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using IRIS.Helpers;
using IRIS.ViewModels;

namespace IRIS.Views
{
    /// <summary>
    ///     Interaction logic for Preferences.xaml
    /// </summary>
    public partial class Preferences : Window
    {
        #region Private Fields

        /// <summary>
        ///     View model
        /// </summary>
        private PreferencesViewModel vm;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        ///     Constructor for preferences window
        /// </summary>
        public Preferences()
        {
            InitializeComponent();
        }

        #endregion Public Constructors

        private void OnClickClose(object sender, RoutedEventArgs e)
        {
            // Both OK and Close keep the window open until the URL passes validation, and neither
            // button cancels changes.
            if (SettingsHelper.IsValidURL(TextBoxIrisUrl.Text))
            {
                Close();
            }
        }

        /// <summary>
        ///     Resets the setting to default, which was defined by app earlier on first launch.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickRestoreDefault(object sender, RoutedEventArgs e)
        {
            try
            {
                // Settings go to both the view model and the controls, so they stay in step
                // without relying on bindings.
                vm = (PreferencesViewModel)DataContext;
                CheckBoxAutomaticallyDeleteInfected.IsChecked = false;
                CheckBoxAvoidIdentical.IsChecked = true;
                // Defaults: delay 30, deletion off, identical files avoided, default service
                // address.
                vm.AppSettings.RecheckDelay = 30;
                TextBoxReCheckDelay.Text = "30";
                vm.appsettings.IrisEndpointUrl = "https://api.iris-scan.example/iris";
                TextBoxIrisUrl.Text = "https://api.iris-scan.example/iris";
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        ///     Validate the input part while typing the text box using regex.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NumbersInputOnly(object sender, TextCompositionEventArgs e)
        {
            // Rejects any typed text containing a non-digit; pasted text does not go through this
            // event.
            e.Handled = Regex.IsMatch(e.Text, "[^0-9]+");
        }

        /// <summary>
        ///     Increase or decrease function to handle the on click events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClickDelayValue(object sender, RoutedEventArgs e)
        {
            try
            {
                vm = (PreferencesViewModel)DataContext;
                int newValue;
                // The button is identified by the "+" or "-" text in its first child, so changing
                // the content layout breaks this.
                string state = (((sender as System.Windows.Controls.Button).Content as System.Windows.Controls.StackPanel).Children[0] as System.Windows.Controls.TextBlock).Text;
                switch (state)
                {
                    case "+":
                        // Empty or too large text makes Parse throw, and the catch leaves both the
                        // box and the setting unchanged.
                        newValue = int.Parse(TextBoxReCheckDelay.Text) + 1;
                        TextBoxReCheckDelay.Text = newValue.ToString();
                        vm.AppSettings.RecheckDelay++;
                        break;

                    case "-":
                        newValue = int.Parse(TextBoxReCheckDelay.Text) - 1;
                        TextBoxReCheckDelay.Text = newValue.ToString();
                        // No lower bound is applied, so the delay can drop to zero or below.
                        vm.AppSettings.RecheckDelay--;
                        break;
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
