using Guardian.Components;

namespace Guardian.Models.Protection
{
    /// <summary>
    /// A line of the Protection page's verdict panel.
    /// </summary>
    public sealed record ProtectionStatusRow(UiStatus Status, string Text)
    {
        /// <summary>
        /// Used as the accessible and copied text of the line.
        /// </summary>
        public override string ToString() => Text;
    }
}
