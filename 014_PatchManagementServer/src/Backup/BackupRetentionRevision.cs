namespace Patch.Management.Server.Backup;

/// <summary>Immutable public link for the latest committed retention revision.</summary>
public readonly record struct BackupRetentionRevision(
    long RevisionId,
    int Seq,
    DateTime CommittedAt);
