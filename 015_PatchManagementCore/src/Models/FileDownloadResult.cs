namespace Patch.Management.Core.Models;

/// <summary>How a file download went: <see cref="NotFound"/> when the server answered 404.</summary>
public sealed record FileDownloadResult(bool Ok, bool NotFound);
