/*
 * Backs the preferences form. It loads the stored AppSettings once, lets the form edit that
 * object, and writes it back through SettingsHelper one property at a time. SaveSettings first
 * checks the endpoint URL with SettingsHelper.IsValidURL and stops with a message if the check
 * fails. RestoreDefaultSettings writes fixed defaults and then reloads them. With no settings
 * loaded both commands do nothing, and any exception is swallowed without a message.
 */
namespace IRIS.ViewModels
{
    using IRIS.Commands;
    using IRIS.Helpers;
    using IRIS.Models;
    using System.Windows;
    using System.Windows.Input;

    public class PreferencesViewModel : ObservableObjectHelpers
    {
        #region Properties

        public AppSettings appsettings;

        public AppSettings AppSettings
        {
            get { return appsettings; }
            set { SetProperty(ref appsettings, value); }
        }

        public ICommand SaveSettingsCommand { get; }
        public ICommand RestoreDefaultSettingsCommand { get; }

        #endregion Properties

        public PreferencesViewModel()
        {
            AppSettings = SettingsHelper.GetSettings();

            SaveSettingsCommand = new CommandHandler((parameter) => SaveSettings());
            RestoreDefaultSettingsCommand = new CommandHandler((parameter) => RestoreDefaultSettings());
        }

        #region Methods

        /// <summary>
        /// Each Update is keyed by the property's name. If one throws, the values written before it
        /// stay written and the success message is not shown.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                if (AppSettings == null)
                    return;

                //Validate IRIS Endpoint URL
                if (!SettingsHelper.IsValidURL(AppSettings.IrisEndpointUrl))
                {
                    MessageBox.Show("IRIS Url is not in valid URL Format", "Edit Preferences", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                SettingsHelper.Update<bool>(nameof(AppSettings.AutomaticallyDeleteInfectedFiles), AppSettings.AutomaticallyDeleteInfectedFiles);
                SettingsHelper.Update<bool>(nameof(AppSettings.AvoidIdenticalEntries), AppSettings.AvoidIdenticalEntries);
                SettingsHelper.Update<int>(nameof(AppSettings.RecheckDelay), AppSettings.RecheckDelay);
                SettingsHelper.Update<string>(nameof(AppSettings.IrisEndpointUrl), AppSettings.IrisEndpointUrl);

                MessageBox.Show("Changes has been successfully saved.", "Edit Preferences", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// Writes the defaults to storage and reloads AppSettings, so the open form shows the
        /// restored values.
        /// </summary>
        private void RestoreDefaultSettings()
        {
            try
            {
                if (AppSettings == null)
                    return;

                SettingsHelper.Update<bool>(nameof(AppSettings.AutomaticallyDeleteInfectedFiles), false);
                SettingsHelper.Update<bool>(nameof(AppSettings.AvoidIdenticalEntries), true);
                // RecheckDelay is in seconds, since IrisService multiplies it by 1000, so 30 gives
                // a 30,000 ms pause between rechecks.
                SettingsHelper.Update<int>(nameof(AppSettings.RecheckDelay), 30);
                SettingsHelper.Update<string>(nameof(AppSettings.IrisEndpointUrl), "https://api.scanhub.example/iris");

                AppSettings = SettingsHelper.GetSettings();
            }
            catch { }
        }

        #endregion Methods
    }
}
