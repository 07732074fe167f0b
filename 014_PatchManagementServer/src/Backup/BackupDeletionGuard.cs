namespace Patch.Management.Server.Backup;

/// <summary>Filesystem-before-state mass-delete guard for backup tombstones.</summary>
public static class BackupDeletionGuard
{
    public static BackupDeletionDecision Decide(
        string rootState,
        int liveFiles,
        int candidates,
        int tombstonedLast24h)
    {
        // A missing root holds only when live files exist; an empty inventory still proceeds.
        if (rootState != "present" && liveFiles > 0)
            return BackupDeletionDecision.HoldRootMissing;
        if (candidates <= 0)
            return BackupDeletionDecision.Apply;

        // Natural single deletions stay below this floor, while a client-supplied
        // complete inventory cannot hide a large filesystem outage.
        if (candidates >= Math.Max(50, Percent(liveFiles, 25)))
            return BackupDeletionDecision.HoldMassDelete;
        // The recent tombstones and the candidates are summed as long so two large counts cannot
        // wrap negative and slip under the threshold.
        if ((long)tombstonedLast24h + candidates >= Math.Max(200, Percent(liveFiles, 30)))
            return BackupDeletionDecision.HoldMassDelete;

        return BackupDeletionDecision.Apply;
    }

    /// <summary>
    /// Rounds up in long arithmetic, so 7 live files at 25% give 2 rather than 1, and large counts
    /// times the percent cannot overflow int.
    /// </summary>
    private static long Percent(int value, int percent) =>
        ((long)value * percent + 99L) / 100L;
}
