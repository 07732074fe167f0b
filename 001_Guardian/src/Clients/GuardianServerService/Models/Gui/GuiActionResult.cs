namespace Guardian.Clients.GuardianServerService.Models.Gui
{
    /// <summary>
    /// What a computer action request came to
    /// </summary>
    public enum GuiActionResult
    {
        /// <summary>
        /// Accepted means the server took the request, which is not the same as it having finished.
        /// </summary>
        Accepted,
        NotFound,
        NotSupported,
        Refused
    }
}
