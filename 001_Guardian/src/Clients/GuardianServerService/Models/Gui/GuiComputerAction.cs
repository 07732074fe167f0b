/*
 * String action names that fit the action parameter of PostComputerActionAsync.
 */
namespace Guardian.Clients.GuardianServerService.Models.Gui
{
    public static class GuiComputerAction
    {
        public const string Update = "update";
        public const string Scan = "scan";
        public const string CollectLogs = "collect-logs";
    }
}
