using Guardian.Components;

namespace Guardian.Models.Protection
{
    /// <summary>
    /// A component the server reports on, as the Protection page's components panel shows it. The version may be
    /// missing, in which case it is left out of the text.
    /// </summary>
    public sealed record ProtectionComponentRow(
        string Name,
        UiStatus Status,
        string StateText,
        string Version)
    {
        /// <summary>
        /// A null, empty or whitespace version drops the version part entirely, e.g. "Scanner,
        /// Running".
        /// </summary>
        public override string ToString()
            => string.IsNullOrWhiteSpace(Version)
                ? $"{Name}, {StateText}"
                : $"{Name}, {StateText}, version {Version}";
    }
}
