using Guardian.Components;
using Guardian.Services;

namespace Guardian.Models.Protection
{
    /// <summary>
    /// Something the Protection summary wants reported, and — when a page deals with it — the change to make.
    /// </summary>
    public sealed record ProtectionIssue(
        UiStatus Status,
        string Text,
        string? ActionText = null,
        PageKey? Target = null)
    {
        /// <summary>
        /// The action is appended as a second sentence only when present; Target can be set
        /// independently.
        /// </summary>
        public override string ToString()
            => string.IsNullOrWhiteSpace(ActionText) ? Text : $"{Text}. {ActionText}";
    }
}
