using Microsoft.AspNetCore.Mvc;

using Patch.Management.Core.Helpers.Path;

namespace Patch.Management.Server.Controllers;

/// <summary>
/// <c>GET /installers/{file}</c> — serves MSI installers from the installer folder.
/// Streams with HTTP range support off.
/// </summary>
[ApiController]
[Route("installers")]
public sealed class InstallersController : ControllerBase
{
    /// <summary>
    /// A letter or digit first, then up to 99 more name characters before ".msi", matched without
    /// case; no slash, backslash or colon can pass. The 100 ms timeout bounds matching time.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FileNamePattern =
        new(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,99}\.msi\z",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
          | System.Text.RegularExpressions.RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(100));

    /// <summary>Installer folder.</summary>
    internal string Folder { get; set; } = Path.Combine(AppContext.BaseDirectory, "installers");

    [HttpGet("{file}")]
    public IActionResult Get(string file)
    {
        // The action route already excludes slashes, but keep the service contract explicit: only
        // MSI basenames are ever served. Resolve the exact basename under the
        // installers directory, reject reparse points, and require the resolved file object to stay
        // inside this directory.
        if (string.IsNullOrEmpty(file)
         || !FileNamePattern.IsMatch(file))
        {
            return NotFound();
        }

        string? fullPath = PathContainment.ResolveUnder(Folder, file);
        // The resolved file must sit directly in the folder, not in a subfolder; separators are
        // trimmed and case ignored so "C:\inst\" matches "C:\inst".
        if (fullPath is null
         || !string.Equals(Path.GetDirectoryName(fullPath),
                           Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar),
                           StringComparison.OrdinalIgnoreCase))
        {
            return NotFound();
        }
        var info = new FileInfo(fullPath);
        // A link would let the file's data come from outside the folder, so it is refused like a
        // missing file.
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            return NotFound();
        }
        // Sends the file as an attachment, with the file's own name as the download name.
        return PhysicalFile(info.FullName, "application/x-msi", info.Name);
    }
}
