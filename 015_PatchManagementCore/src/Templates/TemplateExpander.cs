using System.Text.RegularExpressions;

namespace Patch.Management.Core.Templates;

/// <summary>The placeholder expander behind <see cref="ITemplateExpander"/>.</summary>
public sealed class TemplateExpander : ITemplateExpander
{
    private static readonly Regex Placeholder = new(@"\{([A-Za-z_]+)\}", RegexOptions.CultureInvariant);

    public string ExpandLegacy(string? template, TemplateContext context)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        return Placeholder.Replace(template, match => match.Groups[1].Value.ToUpperInvariant() switch
        {
            "FILE" => context.File ?? "",
            "PACKAGE_ID" => context.PackageId ?? "",
            "PACKAGE_NAME" => context.PackageName ?? "",
            "VERSION" => context.Version ?? "",
            "INSTALL_FOLDER" => context.InstallFolder ?? "",
            "PACKAGE_FOLDER" => context.PackageFolder ?? "",
            _ => match.Value
        });
    }
}
