namespace Patch.Management.Core.WindowsUpdate;

/// <summary>Bounds the update lists before they are hashed and sent.</summary>
public static class WuUpdateListsLimits
{
    /// <summary>CBS rows sent at most; the rows arrive most relevant first, so the tail is cut.</summary>
    public const int MaxCbsRows = 200;

    /// <summary>Superseded kinds counted at most.</summary>
    public const int MaxSupersededKinds = 16;

    /// <summary>Cuts the CBS rows to <see cref="MaxCbsRows"/> and records how many were left out.</summary>
    public static void Clamp(WuUpdateLists lists)
    {
        ArgumentNullException.ThrowIfNull(lists);
        if (lists.Cbs is { Count: > MaxCbsRows } rows)
        {
            lists.CbsOmitted = rows.Count - MaxCbsRows;
            rows.RemoveRange(MaxCbsRows, rows.Count - MaxCbsRows);
        }
        if (lists.CbsSuperseded is { Count: > MaxSupersededKinds } superseded)
        {
            // Kinds are kept in name order, so the same counts keep the same kinds.
            lists.CbsSuperseded = superseded.OrderBy(k => k.Key, StringComparer.Ordinal)
                .Take(MaxSupersededKinds).ToDictionary(k => k.Key, k => k.Value);
        }
    }
}
