namespace Guardian.Clients.GuardianServerService.Models.Gui
{
    /// <summary>
    /// Constants for GuiAcknowledgement.Actor - who acknowledged something
    /// </summary>
    public static class GuiAckActor
    {
        /// <summary>
        /// These values are compared against strings from the server, so they must match exactly.
        /// </summary>
        public const string Soc = "soc";
        public const string Portal = "portal";
        public const string Automatic = "automatic";
        public const string Support = "support";
    }

    /// <summary>
    /// Constants for the kinds of detection the detections request filters on
    /// </summary>
    public static class GuiDetectionKind
    {
        /// <summary>
        /// Sent as the kind filter; All asks for every kind at once.
        /// </summary>
        public const string All = "all";
        public const string Threat = "threat";
        public const string Web = "web";
        public const string Device = "device";
    }
}
