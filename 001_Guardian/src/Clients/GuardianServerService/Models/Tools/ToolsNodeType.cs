/*
 * NodeType's 1 to 3, plus Unknown as 0 and CustomRange as 4.
 */
namespace Guardian.Clients.GuardianServerService.Models.Tools
{
    public enum ToolsNodeType
    {
        Unknown = 0,
        Installed = 1,
        Trusted = 2,
        Rogue = 3,
        CustomRange = 4,
    }
}
