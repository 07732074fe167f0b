using System.IO.Hashing;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;
using Patch.Management.Core.Models;
using Patch.Management.EFCore.Services.Interface;
using Patch.Management.Server.Processors;

namespace Patch.Management.Server.Controllers;

/// <summary>
/// A package's files for the clients: one file by name, and which of the package's programs a
/// client's install folder lacks or holds in another build.
/// </summary>
[ApiController]
[Route("SyncFiles")]
public sealed class SyncFilesController(IPackagesService packages, PackageFileStore files) : ControllerBase
{
    /// <summary><c>GET /SyncFiles/{file}?packageId=</c>: the file of that name in the package's folder.</summary>
    [HttpGet("{file}")]
    public async Task<IActionResult> Get(string file, string? packageId)
    {
        if (string.IsNullOrWhiteSpace(packageId) || await packages.Find(packageId) is null
            || files.Find(packageId, file) is not { } found)
            return NotFound();
        return PhysicalFile(found.FullName, "application/octet-stream", found.Name);
    }

    /// <summary>
    /// <c>POST /SyncFiles/CompareManifest</c>: the package's programs (.exe, the files a client lists in
    /// its manifest) that the manifest lacks, or lists with another size or CRC-32, each with its
    /// SHA-256 and its folder below the install folder.
    /// </summary>
    [HttpPost("CompareManifest")]
    public async Task<IActionResult> CompareManifest(CompareManifestRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.PackageId) || await packages.Find(request.PackageId) is null
            || files.Folder(request.PackageId) is not { } folder)
            return NotFound();

        var held = (request.Manifest ?? []).Where(m => m?.Filename is not null).ToList();
        var toDownload = new List<SendFileMessage>();
        foreach (var file in files.Files(request.PackageId).Where(f => f.Name.EndsWith(".exe", StringComparison.Ordinal)))
        {
            await using var stream = file.OpenRead();
            var crc = new Crc32();
            await crc.AppendAsync(stream);
            if (held.Any(m => string.Equals(m.Filename, file.Name, StringComparison.OrdinalIgnoreCase)
                              && m.Filesize == file.Length && m.Filecrc32 == crc.GetCurrentHashAsUInt32()))
                continue;
            stream.Position = 0;
            var location = Path.GetRelativePath(folder, file.DirectoryName!).Replace('\\', '/');
            toDownload.Add(new SendFileMessage
            {
                FileName = file.Name,
                FileHash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream)),
                FileLocation = location == "." ? "/" : location,
            });
        }
        return Ok(new CompareManifestResponse { FilesToDownload = toDownload });
    }

    public sealed class CompareManifestRequest
    {
        public string? PackageId { get; set; }
        public List<LiveFileManifest>? Manifest { get; set; }
    }

    public sealed class CompareManifestResponse
    {
        public List<SendFileMessage> FilesToDownload { get; set; } = [];
    }
}
