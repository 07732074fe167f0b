namespace Patch.Management.Core.Models;

/// <summary>A file the server hands a client: its name, SHA-256 and folder below the install folder.</summary>
public class SendFileMessage
{
    public string? FileName { get; set; }
    public string? FileHash { get; set; }
    /// <summary>The folder below the install folder; empty or "/" for the install folder itself.</summary>
    public string? FileLocation { get; set; }
}
