using Guardian.Components;

namespace Guardian.Models.Protection
{
    /// <summary>
    /// A defence module installed on this computer, as the Protection page's modules panel shows it.
    /// </summary>
    public sealed record ProtectionModuleRow(string Name, string VersionText, UiStatus Status)
    {
        /// <summary>
        /// Status is left out; only name and version text are read.
        /// </summary>
        public override string ToString() => $"{Name}, {VersionText}";
    }
}
