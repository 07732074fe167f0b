namespace Patch.Management.Core.Models;

/// <summary>One program file of an installed package, as the client reports it to the server.</summary>
public class LiveFileManifest
{
    public string? Filename { get; set; }
    public long Filesize { get; set; }
    /// <summary>The CRC-32 of the file, unsigned.</summary>
    public long Filecrc32 { get; set; }
    public string? fileversion { get; set; }
}
