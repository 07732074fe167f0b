using Microsoft.AspNetCore.StaticFiles;

namespace Guardian.Server.Service.Helpers;

/// <summary>
/// Content type of a file by its extension.
/// </summary>
public static class MimeHelper
{
    private static readonly FileExtensionContentTypeProvider Types = new();

    public static string GetMimeMapping(string fileName)
        => Types.TryGetContentType(fileName, out string? type) ? type : "application/octet-stream";
}
