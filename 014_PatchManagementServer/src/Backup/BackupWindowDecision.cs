using System;

namespace Patch.Management.Server.Backup;

/// <summary>Whether the transfer window is open, until when, and when it
/// opens next if closed.</summary>
public readonly record struct BackupWindowDecision(bool Open, DateTimeOffset? Until, DateTimeOffset? NextOpen);
