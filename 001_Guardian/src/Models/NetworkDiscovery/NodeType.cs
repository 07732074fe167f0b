/*
 * Device classes numbered 1 to 3; default 0 names none.
 */
namespace Guardian.Models.NetworkDiscovery
{
    public enum NodeType
    {
        Installed = 1,

        Trusted = 2,

        Rogue = 3
    }
}
