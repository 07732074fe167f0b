/*
 * Exposes the console settings held in an `IConsoleSettingsStore` as bindable properties, plus a
 * child view model for notification muting. Each setter writes straight to the store and does not
 * raise a change itself. The store's own change events are forwarded under the same property name,
 * which is what refreshes bindings. `Dispose` unhooks that forwarding.
 */
using System.ComponentModel;
using Guardian.Stores.Interfaces;
using Guardian.Models.Settings;

namespace Guardian.ViewModels
{
    public sealed class SettingsViewModel : ViewModelBase
    {
        private readonly IConsoleSettingsStore _settings;

        public SettingsViewModel(IConsoleSettingsStore settings,
            NotificationMuteViewModel mute)
        {
            _settings = settings;
            _settings.PropertyChanged += OnSettingChanged;

            Mute = mute;
        }

        public NotificationMuteViewModel Mute { get; }

        public ThemeChoice Theme
        {
            get => _settings.Theme;
            set => _settings.Theme = value;
        }
        public OverviewLayout OverviewLayout
        {
            get => _settings.OverviewLayout;
            set => _settings.OverviewLayout = value;
        }
        public bool Notifications
        {
            get => _settings.Notifications;
            set => _settings.Notifications = value;
        }
        public bool StartWithWindows
        {
            get => _settings.StartWithWindows;
            set => _settings.StartWithWindows = value;
        }
        public TimeDisplay TimeDisplay
        {
            get => _settings.TimeDisplay;
            set => _settings.TimeDisplay = value;
        }

        private void OnSettingChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The store's property name is forwarded unchanged, so a binding refreshes only when
            // the store's name matches a property here, e.g. "Theme".
            OnPropertyChanged(e.PropertyName);
        }

        public override void Dispose()
        {
            // Without this, the store would keep a reference to this instance through the handler.
            _settings.PropertyChanged -= OnSettingChanged;
            base.Dispose();
        }
    }
}
