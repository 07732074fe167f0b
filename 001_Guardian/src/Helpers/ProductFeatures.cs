using Guardian.Models.Settings;

namespace Guardian.Helpers
{
    /// <summary>
    /// What this installation supports
    /// </summary>
    internal static class ProductFeatures
    {
        /// <summary>
        /// Whether the server may be instructed to act
        /// </summary>
        public const bool ClientActions = true;

        /// <summary>
        /// The update method a fresh installation uses until asked otherwise
        /// </summary>
        public const UpdateSettings DefaultOnlineUpdateMethod = UpdateSettings.Weekly;
    }
}
