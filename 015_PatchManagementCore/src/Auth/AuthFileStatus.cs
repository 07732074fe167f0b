namespace Patch.Management.Core.Auth;

/// <summary>What reading a protected auth file found. Read errors of the disk are thrown, not reported here.</summary>
public enum AuthFileStatus
{
    /// <summary>There is no such file.</summary>
    Absent,
    /// <summary>The file opened and holds what it should.</summary>
    Ok,
    /// <summary>The same as <see cref="Ok"/>.</summary>
    Readable = Ok,
    /// <summary>The file is there but does not open (another machine's, damaged, or not of this purpose), or its content is malformed.</summary>
    Invalid
}
