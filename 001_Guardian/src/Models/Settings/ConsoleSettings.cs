namespace Guardian.Models.Settings
{
    /// <summary>
    /// The preferences the Settings page saves.
    /// </summary>
    public sealed class ConsoleSettings
    {
        /// <summary>
        /// Unset enum properties take their first member after loading.
        /// </summary>
        public ThemeChoice Theme { get; set; }

        /// <summary>
        /// Whether to show a notification when a change arrives while the console is open. Defaults on.
        /// </summary>
        public bool Notifications { get; set; } = true;

        /// <summary>
        /// On by default, like Notifications, so missing saved values leave it enabled.
        /// </summary>
        public bool StartWithWindows { get; set; } = true;
        public OverviewLayout OverviewLayout { get; set; }
        public TimeDisplay TimeDisplay { get; set; }
        public bool NavCollapsed { get; set; }

        /// <summary>
        /// Until when mute-for-one-hour holds, in UTC. Null is not muted.
        /// </summary>
        public DateTime? NotificationsMutedUntilUtc { get; set; }
    }
}
