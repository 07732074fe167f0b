namespace Patch.Management.Core.WindowsUpdate;

/// <summary>The restart modes from weakest to strongest: none, notify, prompt, scheduled, force_at_deadline.</summary>
public static class WuRebootModes
{
    private static readonly string[] Order = ["none", "notify", "prompt", "scheduled", "force_at_deadline"];

    /// <summary>The weaker of two modes; an unknown or missing mode counts as "none".</summary>
    public static string Weaker(string? mode, string? other) => Order[Math.Min(Rank(mode), Rank(other))];

    private static int Rank(string? mode) => Math.Max(0, Array.IndexOf(Order, mode));
}
