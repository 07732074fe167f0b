using Guardian.Components;
using Guardian.Services;

namespace Guardian.Models.Overview
{
    /// <summary>
    /// Something for the Overview to report, and where to deal with it.
    /// </summary>
    public sealed record OverviewIssue(
        UiStatus Severity,
        string Title,
        string ActionText,
        PageLink Target)
    {
        /// <summary>
        /// Title and action always appear together, since both are required.
        /// </summary>
        public override string ToString() => $"{Title}. {ActionText}";
    }
}
