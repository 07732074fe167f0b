/*
 * Strips controllers from MVC's discovered controller list when a class-level Route attribute is
 * exactly "Backup" or begins with "Backup/", ignoring case and surrounding slashes. Only
 * attributes on the controller type are inspected, including inherited ones. Route attributes on
 * individual methods are not checked.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using System.Linq;
using System.Reflection;

namespace Patch.Management.Server.Backup;

// Removes controllers routed under Backup from the application's controller feature.
public sealed class BackupControllerExclusion : IApplicationFeatureProvider<ControllerFeature>
{
    // Attribute template is a prefix, so /Backup/... and /backup/... are both covered.
    public const string RoutePrefix = "Backup";

    public void PopulateFeature(System.Collections.Generic.IEnumerable<ApplicationPart> parts, ControllerFeature feature)
    {
        // The matches are copied with ToList first, because removing from feature.Controllers
        // while enumerating it would throw.
        foreach (var controller in feature.Controllers.Where(IsBackupController).ToList())
        {
            feature.Controllers.Remove(controller);
        }
    }

    /// <summary>
    /// "/backup/" trims to "backup" and matches, and "Backup/devices" matches the prefix test.
    /// "Backups" and "api/Backup" match neither test, and a null template counts as no match.
    /// </summary>
    public static bool IsBackupController(System.Reflection.TypeInfo controller) =>
        controller.GetCustomAttributes<RouteAttribute>(inherit: true)
            .Any(r => string.Equals(r.Template?.Trim('/'), RoutePrefix,
                      System.StringComparison.OrdinalIgnoreCase)
                      || (r.Template?.TrimStart('/').StartsWith("Backup/",
                          System.StringComparison.OrdinalIgnoreCase) ?? false));
}
