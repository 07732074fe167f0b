namespace Patch.Management.Core.Templates;

/// <summary>Fills a step's attributes with the values of the step it runs in.</summary>
public interface ITemplateExpander
{
    /// <summary>
    /// Replaces the legacy placeholders ({FILE}, {PACKAGE_ID}, {PACKAGE_NAME}, {VERSION},
    /// {INSTALL_FOLDER}, {PACKAGE_FOLDER}; any case); other text is kept. Null gives an empty string.
    /// </summary>
    string ExpandLegacy(string? template, TemplateContext context);
}

/// <summary>The values a step's placeholders stand for.</summary>
public sealed class TemplateContext
{
    /// <summary>The step's downloaded file.</summary>
    public string? File { get; init; }
    public string? PackageId { get; init; }
    public string? PackageName { get; init; }
    public string? Version { get; init; }
    public string? InstallFolder { get; init; }
    /// <summary>The folder the package's files were downloaded to.</summary>
    public string? PackageFolder { get; init; }
}
