using System.Windows;

namespace Guardian.Models.Firewall
{
    /// <summary>
    /// One counter of a host's firewall logs, drawn as a labelled bar, e.g.
    /// "Connections processed by firewall" → 34.
    /// </summary>
    /// <param name="Name">The counter's label.</param>
    /// <param name="ValueText">The counter's value as shown.</param>
    /// <param name="BarFill">The filled part of the bar.</param>
    /// <param name="BarRest">What's left of that same bar.</param>
    /// <param name="Detail">The counter's detail link text.</param>
    public sealed record FirewallBar(
        string Name,
        string ValueText,
        GridLength BarFill,
        GridLength BarRest,
        string Detail);
}
