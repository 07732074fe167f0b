using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Helpers.Security.Folders;

namespace Patch.Management.Core.Auth;

/// <summary>One audited administrator action on backup: who (SID, name), through what (source, client),
/// what (action on target), and how it ended.</summary>
public sealed record BackupAuditRecord(
    string? Sid,
    string? Name,
    string Source,
    string Action,
    string Target,
    string? Client,
    string Result,
    string? Detail);

/// <summary>The audit log cannot be written; no administrator action runs unaudited.</summary>
public sealed class BackupAuditUnavailableException : Exception
{
    public BackupAuditUnavailableException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}

/// <summary>
/// The backup audit log: <c>backup-audit\backup-audit.log</c> under the given folder, one JSON line per
/// record, in a folder only SYSTEM and Administrators reach. Records are numbered and each names the
/// hash of the one before; the last number and hash are kept sealed in the auth folder, so a line that
/// was removed or changed shows as a break in the chain.
/// </summary>
public sealed class BackupAuditLog
{
    public const string FolderName = "backup-audit";
    public const string FileName = "backup-audit.log";
    private const string AnchorFile = "backup-audit-anchor.dat";
    private const string AnchorPurpose = "pm3:backup-audit-anchor:v1";

    private static readonly JsonSerializerOptions LineOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly IFolderSecurity _security;
    private readonly AuthFolder _anchors;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly IAuthEventSink _events;
    private readonly object _gate = new();

    public BackupAuditLog(string root, IFolderSecurity security, AuthFolder anchors, TimeProvider time,
        ILogger logger, IAuthEventSink? events)
    {
        Folder = Path.Combine(Path.GetFullPath(root ?? throw new ArgumentNullException(nameof(root))), FolderName);
        _security = security ?? throw new ArgumentNullException(nameof(security));
        _anchors = anchors ?? throw new ArgumentNullException(nameof(anchors));
        _time = time ?? TimeProvider.System;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _events = events ?? NullAuthEventSink.Instance;
    }

    public string Folder { get; }

    public string LogPath => Path.Combine(Folder, FileName);

    /// <summary>Throws <see cref="BackupAuditUnavailableException"/> when a record could not be written now.</summary>
    public void CheckWritable()
    {
        lock (_gate)
        {
            try
            {
                EnsureFolder();
                using var _ = Open();
                _anchors.EnsureRoot();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                throw new BackupAuditUnavailableException($"The backup audit log {LogPath} cannot be written: {e.Message}.", e);
            }
        }
    }

    /// <summary>Appends <paramref name="record"/>; throws <see cref="IOException"/> or
    /// <see cref="UnauthorizedAccessException"/> when it cannot.</summary>
    public void Append(BackupAuditRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            EnsureFolder();
            var (seq, prev) = ReadAnchor();
            var line = new AuditLine
            {
                Seq = seq + 1,
                At = _time.GetUtcNow().UtcDateTime.ToString("O"),
                Sid = record.Sid,
                Name = record.Name,
                Source = record.Source,
                Action = record.Action,
                Target = record.Target,
                Client = record.Client,
                Result = record.Result,
                Detail = record.Detail,
                Prev = prev
            };
            line.Hash = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(line, LineOptions)));
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(line, LineOptions) + "\n");
            using (var file = Open())
            {
                file.Write(bytes);
                file.Flush(true);
            }
            _anchors.Write(AnchorFile, AnchorPurpose, JsonSerializer.SerializeToUtf8Bytes(new Anchor { Seq = line.Seq, Hash = line.Hash }));
        }
    }

    /// <summary>The newest <paramref name="count"/> records, newest first, with their time and sequence number;
    /// a line that does not read is left out.</summary>
    public List<(long Seq, string? At, BackupAuditRecord Record)> Tail(int count)
    {
        lock (_gate)
        {
            if (!File.Exists(LogPath)) return [];
            using var file = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var lines = new Queue<string>();
            using var reader = new StreamReader(file);
            while (reader.ReadLine() is { } text)
            {
                if (text.Length == 0) continue;
                lines.Enqueue(text);
                if (lines.Count > count) lines.Dequeue();
            }
            var records = new List<(long, string?, BackupAuditRecord)>();
            foreach (var text in lines.Reverse())
            {
                AuditLine? line;
                try { line = JsonSerializer.Deserialize<AuditLine>(text, LineOptions); }
                catch (JsonException) { continue; }
                if (line is null) continue;
                records.Add((line.Seq, line.At, new BackupAuditRecord(line.Sid, line.Name, line.Source ?? "", line.Action ?? "",
                    line.Target ?? "", line.Client, line.Result ?? "", line.Detail)));
            }
            return records;
        }
    }

    private (long Seq, string? Hash) ReadAnchor()
    {
        var status = _anchors.TryRead(AnchorFile, AnchorPurpose, out var bytes, out var problem);
        if (status == AuthFileStatus.Ok)
        {
            try
            {
                if (JsonSerializer.Deserialize<Anchor>(bytes) is { Seq: >= 0 } anchor) return (anchor.Seq, anchor.Hash);
            }
            catch (JsonException e)
            {
                problem = e.Message;
            }
        }
        // Without its anchor the chain goes on from the last line of the log, and the break is told.
        var last = LastLine();
        if (status != AuthFileStatus.Absent || last is not null)
        {
            _logger.LogWarning("The backup audit anchor does not open ({Problem}); the chain goes on from the log's last line", problem ?? status.ToString());
            _events.Write(3410, AuthEventLevel.Warning,
                $"The backup audit anchor was missing or did not open ({problem ?? status.ToString()}); the audit chain goes on from the last line of {LogPath}.");
        }
        return last is null ? (0, null) : (last.Seq, last.Hash);
    }

    private AuditLine? LastLine()
    {
        if (!File.Exists(LogPath)) return null;
        var text = File.ReadLines(LogPath).LastOrDefault(l => l.Length > 0);
        try { return text is null ? null : JsonSerializer.Deserialize<AuditLine>(text, LineOptions); }
        catch (JsonException) { return null; }
    }

    private void EnsureFolder()
    {
        if (!ProtectedFolders.TryEnsureChild(_security, Folder, out var reason))
            throw new UnauthorizedAccessException($"The folder {Folder} is not protected: {reason}");
    }

    private FileStream Open() =>
        new(LogPath, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);

    private sealed class AuditLine
    {
        [JsonPropertyName("seq")] public long Seq { get; set; }
        [JsonPropertyName("at")] public string? At { get; set; }
        [JsonPropertyName("sid")] public string? Sid { get; set; }
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("source")] public string? Source { get; set; }
        [JsonPropertyName("action")] public string? Action { get; set; }
        [JsonPropertyName("target")] public string? Target { get; set; }
        [JsonPropertyName("client")] public string? Client { get; set; }
        [JsonPropertyName("result")] public string? Result { get; set; }
        [JsonPropertyName("detail")] public string? Detail { get; set; }
        [JsonPropertyName("prev")] public string? Prev { get; set; }
        [JsonPropertyName("hash")] public string? Hash { get; set; }
    }

    private sealed class Anchor
    {
        [JsonPropertyName("seq")] public long Seq { get; set; }
        [JsonPropertyName("hash")] public string? Hash { get; set; }
    }
}
