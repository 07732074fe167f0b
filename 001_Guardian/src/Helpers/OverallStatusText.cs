/*
 * Turns the overall UiStatus into the sentence under the status heading. For a warning, WarnReason
 * checks the snapshot's causes in a fixed order: the server's own protection status, computers not
 * yet protected, unknown devices on a full licence, then activation. It returns the first that
 * applies, after "Protected, ". When none applies it logs the snapshot's fields once for each new
 * combination and returns plain "Protected".
 */
using System;

using Guardian.Clients.GuardianServerService.Models.Gui;
using Guardian.Components;

namespace Guardian.Helpers;

/// <summary>
/// The sentence under the overall status heading. The state itself is the heading; this only
/// says what almost held back.
/// </summary>
public static class OverallStatusText
{
    private const string Protected = "Protected";
    /// <summary>
    /// The last fingerprint logged, so the same unexplained state is logged once and logged again
    /// only when one of its fields changes.
    /// </summary>
    private static string? _unnamedLogged;

    public static string For(UiStatus status, GuiSnapshot? snapshot)
        => status switch
        {
            UiStatus.Ok => Protected,
            UiStatus.Warn => WarnReason(snapshot),
            UiStatus.Err => "Not protected",
            _ => "Status not known yet"
        };

    private static string WarnReason(GuiSnapshot? snapshot)
    {
        // With no snapshot there is no cause to name, so a warning reads as plain "Protected".
        if (snapshot == null)
            return Protected;

        // A problem the server reports itself comes first: say that.
        if (!string.Equals(snapshot.Protection?.Status, "ok", StringComparison.OrdinalIgnoreCase))
        {
            // Only a description that still has text after cleaning is used; an empty one falls
            // through to the checks below instead of printing a bare comma.
            var reason = Sentence(snapshot.Protection?.Description);
            if (reason != null)
                return Protected + ", " + reason;
        }

        if (snapshot.Computers is { } computers && computers.Total > computers.Protected)
        {
            // For example, Total 10 and Protected 7 give "Protected, 3 computers to check".
            var behind = computers.Total - computers.Protected;
            return behind == 1 ? "Protected, 1 computer to check" : $"Protected, {behind} computers to check";
        }

        // Unknown devices are named only when the licence is known to be full; otherwise the count
        // is passed over.
        if (snapshot.UnknownDevices > 0 && LicenseTypeService.Instance.IsKnownFull)
        {
            return snapshot.UnknownDevices == 1
                ? "Protected, 1 unknown device on the network"
                : $"Protected, {snapshot.UnknownDevices} unknown devices on the network";
        }

        if (snapshot.Activation?.Activated == false)
            return Protected + ", the endpoint protection is not activated";

        // Activated being null lands here, either because there is no activation block or because
        // it has no value; false was handled above.
        if (snapshot.Activation?.Activated != true)
            return Protected + ", activation not confirmed yet";

        var fingerprint = $"protection={snapshot.Protection?.Status}, computers={snapshot.Computers?.Protected}/{snapshot.Computers?.Total}, "
            + $"unknownDevices={snapshot.UnknownDevices}, licenseFull={LicenseTypeService.Instance.IsKnownFull}, activated={snapshot.Activation?.Activated}";
        
        if (fingerprint != _unnamedLogged)
        {
            _unnamedLogged = fingerprint;
            ConsoleLog.Info("Overall status warns without a cause the console can name (" + fingerprint + ").");
        }

        return Protected;
    }

    private static string? Sentence(string? text)
    {
        // Vendor wording, surrounding spaces and trailing full stops are removed, so "Engine out
        // of date." becomes "engine out of date".
        var cleaned = VendorText.Strip(text ?? string.Empty).Trim().TrimEnd('.');
        if (cleaned.Length == 0)
            return null;

        // Only the first letter is lowered, and only when the second is not upper case, so a
        // leading acronym such as "USB" keeps its capitals.
        return cleaned.Length > 1 && char.IsUpper(cleaned[0]) && !char.IsUpper(cleaned[1])
            ? char.ToLowerInvariant(cleaned[0]) + cleaned[1..]
            : cleaned;
    }
}
