/*
 * Read-write console preferences, raised through PropertyChanged so views bound to them can follow
 * changes.
 */
using Guardian.Models.Settings;
using System.ComponentModel;

namespace Guardian.Stores.Interfaces
{
    /// <summary>
    /// The settings page's own preferences.
    /// </summary>
    public interface IConsoleSettingsStore : INotifyPropertyChanged
    {
        ThemeChoice Theme { get; set; }

        OverviewLayout OverviewLayout { get; set; }

        bool Notifications { get; set; }

        bool StartWithWindows { get; set; }

        TimeDisplay TimeDisplay { get; set; }

        bool NavCollapsed { get; set; }

        /// <summary>
        /// A nullable UTC time; convert it before comparing it with a local time.
        /// </summary>
        DateTime? NotificationsMutedUntilUtc { get; set; }
    }
}
