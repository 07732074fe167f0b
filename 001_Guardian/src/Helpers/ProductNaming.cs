using System.Windows;

using Guardian.Clients.GuardianServerService.Models.Tools;
using CoreLic = Guardian.Clients.GuardianServerService.Models.Tools.LicenseTypeEnum;

namespace Guardian.Helpers;

/// <summary>
/// The product name for the licence the console runs under; the window title follows the same
/// rule.
/// </summary>
internal static class ProductNaming
{
    /// <summary>
    /// <see cref="ProductName()"/> against a licence type the caller already has.
    /// </summary>
    public static string ProductName(CoreLic? licenseType)
        => licenseType == CoreLic.Entry ? "Fleet Secure Antivirus" : "Fleet Secure Endpoint";

    /// <summary>
    /// Entry is Fleet Secure Antivirus; Elite and the unknown licence states stay on Fleet Secure
    /// Endpoint.
    /// </summary>
    public static string ProductName() => ProductName(LicenseTypeService.Instance.LicenseType);

    /// <summary>
    /// Publishes the product name as an application resource and as the main window's title.
    /// </summary>
    public static void PublishProductName()
    {
        var app = Application.Current;
        
        // Without a running Application there is nothing to publish to.
        if (app == null)
            return;

        // Only Entry maps to Fleet Secure Antivirus. A null or any other licence type gives Fleet
        // Secure Endpoint.
        var name = ProductName();
        // An unchanged name returns early, so repeated calls do not rewrite the resource or the
        // title.
        if (Equals(app.Resources["BrandProductName"], name))
            return;

        app.Resources["BrandProductName"] = name;
        // With no main window yet, only the resource is set. The title is left alone.
        if (app.MainWindow != null)
            app.MainWindow.Title = name;
    }
}
