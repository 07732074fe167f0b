namespace Patch.Management.Server.Processors;

/// <summary>
/// The package files the server hands its clients: one folder per package id below the data folder
/// (<c>&lt;data&gt;/&lt;package id&gt;/</c>, the layout the clients keep too).
/// </summary>
public sealed class PackageFileStore(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    /// <summary>The package's folder, or null when the id is no plain folder name.</summary>
    public string? Folder(string? packageId) =>
        IsPlainName(packageId) ? Path.Combine(Root, packageId!) : null;

    /// <summary>The package's files, in its folder and below; none when there is no folder.</summary>
    public IEnumerable<FileInfo> Files(string? packageId) =>
        Folder(packageId) is { } folder && Directory.Exists(folder)
            ? new DirectoryInfo(folder).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true })
                .Where(f => !f.Attributes.HasFlag(FileAttributes.ReparsePoint))
                .OrderBy(f => f.FullName, StringComparer.Ordinal)
            : [];

    /// <summary>The package's file of that name (the one nearest its folder), or null.</summary>
    public FileInfo? Find(string? packageId, string? fileName) =>
        IsPlainName(fileName)
            ? Files(packageId).Where(f => f.Name == fileName).MinBy(f => f.FullName.Count(c => c == Path.DirectorySeparatorChar))
            : null;

    private static bool IsPlainName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name is not ("." or "..")
        && name.IndexOfAny(['/', '\\', ':', '\0']) < 0;
}
