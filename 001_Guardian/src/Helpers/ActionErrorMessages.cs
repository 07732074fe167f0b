using Guardian.Clients.GuardianServerService.Models.Gui;

namespace Guardian.Helpers;

/// <summary>Words why a computer action was not started, naming computers rather than their ids.</summary>
public static class ActionErrorMessages
{
    /// <summary>The reason a refused action carries, with the computer still named by its id; null when there is none.</summary>
    public static string? Reason(GuiActionResult result, string? id) => result switch
    {
        GuiActionResult.NotFound => $"The server does not list the computer {id}.",
        GuiActionResult.NotSupported => $"The computer {id} cannot do this action.",
        _ => null
    };

    /// <summary>
    /// The error with every computer id replaced by its name, or the fallback when there is no error.
    /// A truncated error is not shown; the fallback then says so.
    /// </summary>
    public static string For(string? error, string fallback, IReadOnlyList<(string Name, string Id)> computers, string? id, bool truncated)
    {
        if (truncated || string.IsNullOrWhiteSpace(error))
            return truncated ? fallback + " The server's reason was too long to show." : fallback;

        var text = error.Trim();
        foreach (var (name, computerId) in computers)
        {
            if (!string.IsNullOrEmpty(computerId) && !string.IsNullOrEmpty(name))
                text = text.Replace(computerId, name, StringComparison.OrdinalIgnoreCase);
        }

        // An error that names no computer is put under the name of the one it concerns.
        var own = computers.FirstOrDefault(c => c.Id == id).Name;
        if (!string.IsNullOrEmpty(own) && !text.Contains(own, StringComparison.OrdinalIgnoreCase))
            text = own + ": " + text;

        return VendorText.Strip(text);
    }
}
