using System.ComponentModel;

namespace Guardian.Stores.Interfaces
{
    /// <summary>
    /// Whether balloon notifications are muted, and until when.
    /// </summary>
    public interface INotificationMuteStore : INotifyPropertyChanged
    {
        /// <summary>
        /// How long a single Mute call lasts.
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// Null when not muted.
        /// </summary>
        DateTime? MutedUntilUtc { get; }

        bool IsMuted { get; }

        /// <summary>
        /// Mutes for Duration from now, and Resume ends it early.
        /// </summary>
        void Mute();

        void Resume();
    }
}
