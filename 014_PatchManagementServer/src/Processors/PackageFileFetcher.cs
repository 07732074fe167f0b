using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Clients.Interface;
using Patch.Management.Core.Models.Api.PackageDetails;

namespace Patch.Management.Server.Processors;

/// <summary>
/// Puts a package's files in its folder of the <see cref="PackageFileStore"/>, where the clients fetch
/// them: each listed file (<c>archive_contents</c>) from its own address, then, while a listed file is
/// still missing, the package's archives (<c>download_url</c>, <c>download_urls</c>) unpacked (a file
/// that is no zip archive is kept as it is). A listed file whose SHA-256 differs is not kept.
/// </summary>
public sealed class PackageFileFetcher(PackageFileStore store, IHttpClientService http, ILogger<PackageFileFetcher> logger)
{
    /// <returns>True when the package's files are in place (a package of steps only has none).</returns>
    public async Task<bool> FetchAsync(PackageDetailsData package, CancellationToken ct)
    {
        if (ExtractedPackageFolder.IsStepsOnly(package))
            return true;
        if (store.Folder(package.id) is not { } folder)
            return false;
        Directory.CreateDirectory(folder);
        if (Ready(package))
            return true;

        var partial = Path.Combine(store.Root, ".partial", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(partial);
        try
        {
            foreach (var entry in package.archive_contents ?? [])
            {
                if (entry?.filename is not { } name || string.IsNullOrWhiteSpace(entry.download_url)
                    || Path.GetFileName(name) != name || (File.Exists(Path.Combine(folder, name)) && Matches(Path.Combine(folder, name), entry)))
                    continue;
                var temp = Path.Combine(partial, name);
                if (await DownloadAsync(entry.download_url, temp) && Matches(temp, entry))
                    File.Move(temp, Path.Combine(folder, name), overwrite: true);
            }
            if (!Ready(package))
            {
                var urls = (package.download_urls ?? []).Prepend(package.download_url).Where(u => !string.IsNullOrWhiteSpace(u)).Distinct();
                foreach (var url in urls)
                {
                    var temp = Path.Combine(partial, Guid.NewGuid().ToString("N"));
                    if (!await DownloadAsync(url!, temp))
                        return false;
                    if (IsZip(temp))
                        ZipFile.ExtractToDirectory(temp, folder, overwriteFiles: true);
                    else
                        File.Move(temp, Path.Combine(folder, Path.GetFileName(new Uri(url!).LocalPath)), overwrite: true);
                }
                // An unpacked file the list names with another SHA-256 is not the package's.
                foreach (var file in store.Files(package.id))
                    if (ExtractedPackageFolder.ListedEntry(package, file.Name) is { } listed && !Matches(file.FullName, listed))
                        file.Delete();
            }
            return Ready(package);
        }
        finally
        {
            Directory.Delete(partial, recursive: true);
        }
    }

    /// <summary>Every listed file is in place; without a list, the archives were unpacked once.</summary>
    private bool Ready(PackageDetailsData package) => ExtractedPackageFolder.HasEntries(package)
        ? ExtractedPackageFolder.IsReady(store.Files(package.id).Select(f => f.FullName), package, Path.GetFileName)
        : store.Files(package.id).Any();

    private async Task<bool> DownloadAsync(string url, string path)
    {
        var result = await http.DownloadFileWithStatusAsync(url, path);
        if (!result.Ok)
            logger.LogWarning("Package file {Url} could not be downloaded ({Reason})", url, result.NotFound ? "404" : "refused");
        return result.Ok;
    }

    private bool Matches(string path, ArchiveContent entry)
    {
        if (string.IsNullOrWhiteSpace(entry.filesha256))
            return true;
        using var stream = File.OpenRead(path);
        if (string.Equals(Convert.ToHexString(SHA256.HashData(stream)), entry.filesha256, StringComparison.OrdinalIgnoreCase))
            return true;
        logger.LogWarning("Package file {File} does not have the listed SHA-256; it is not kept", entry.filename);
        return false;
    }

    private static bool IsZip(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> head = stackalloc byte[4];
        return stream.Read(head) == 4 && head.SequenceEqual("PK\u0003\u0004"u8);
    }
}
