using System.IO;
using System.Text;

namespace Patch.Management.Core.Helpers.File;

/// <summary>
/// Small state files written whole: the new text goes to a temporary file beside the target and then
/// replaces it, so a reader sees the old or the new text and never a half-written one. The text it
/// replaces is kept as "&lt;file&gt;.bak", which a read falls back on when the file itself does not read.
/// </summary>
public static class AtomicFile
{
    public const string BackupSuffix = ".bak";

    /// <summary>Replaces the file's text; the folder must exist.</summary>
    public static void WriteAllText(string path, string contents)
    {
        var target = System.IO.Path.GetFullPath(path);
        var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var bytes = new UTF8Encoding(false).GetBytes(contents ?? "");
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (System.IO.File.Exists(target))
                System.IO.File.Replace(temp, target, target + BackupSuffix, ignoreMetadataErrors: true);
            else
                System.IO.File.Move(temp, target);
        }
        finally
        {
            try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Reads and parses the file; when it does not read or parse, its backup. A parse that gives null
    /// is still <see cref="AtomicReadStatus.Ok"/>.
    /// </summary>
    public static AtomicReadResult<T> Read<T>(string path, Func<string, T?> parse)
    {
        var main = TryRead(path, parse, out var value);
        if (main == AtomicReadStatus.Ok) return new AtomicReadResult<T>(AtomicReadStatus.Ok, value, false);

        var backupPath = path + BackupSuffix;
        if (!System.IO.File.Exists(backupPath)) return new AtomicReadResult<T>(main, default, false);
        if (TryRead(backupPath, parse, out var saved) == AtomicReadStatus.Ok)
            return new AtomicReadResult<T>(AtomicReadStatus.Ok, saved, true);
        return new AtomicReadResult<T>(AtomicReadStatus.Unreadable, default, false);
    }

    private static AtomicReadStatus TryRead<T>(string path, Func<string, T?> parse, out T? value)
    {
        value = default;
        if (!System.IO.File.Exists(path)) return AtomicReadStatus.Missing;
        try
        {
            value = parse(System.IO.File.ReadAllText(path));
            return AtomicReadStatus.Ok;
        }
        catch (Exception)
        {
            // Locked, a drive error, or text that does not parse: all read as unreadable.
            return AtomicReadStatus.Unreadable;
        }
    }
}

/// <summary>How reading an <see cref="AtomicFile"/> went.</summary>
public enum AtomicReadStatus
{
    Ok,
    /// <summary>Neither the file nor its backup exists.</summary>
    Missing,
    /// <summary>The file is there but neither it nor its backup reads or parses (locked, damaged, a drive error).</summary>
    Unreadable,
    /// <summary>The same as <see cref="Unreadable"/>.</summary>
    Error = Unreadable
}

/// <summary>The parsed value of an <see cref="AtomicFile"/> read, and where it came from.</summary>
public sealed class AtomicReadResult<T>
{
    public AtomicReadResult(AtomicReadStatus status, T? value, bool fromBackup)
    {
        Status = status;
        Value = value;
        FromBackup = fromBackup;
    }

    public AtomicReadStatus Status { get; }

    /// <summary>The parsed value when <see cref="Status"/> is Ok; default otherwise.</summary>
    public T? Value { get; }

    /// <summary>The file did not read; the value is the one it held before its last write.</summary>
    public bool FromBackup { get; }
}
