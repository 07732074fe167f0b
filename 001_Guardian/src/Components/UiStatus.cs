namespace Guardian.Components
{
    /// <summary>
    /// What a surface may say on one scale
    /// </summary>
    public enum UiStatus
    {
        /// <summary>
        /// Neutral is the default value, shown when nothing is known yet.
        /// </summary>
        Neutral,
        Ok,
        Warn,
        Err,
        Acc,

        /// <summary>
        /// Info is the accent under its other name, as UiStatusMap reads "info".
        /// </summary>
        Info = Acc
    }
}
