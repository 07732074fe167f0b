/*
 * Licence tiers numbered 1 to 3; 0 names no tier.
 */
namespace Guardian.Clients.GuardianServerService.Models.Tools
{
    public enum LicenseTypeEnum
    {
        Entry = 1,
        Full = 2,
        Elite = 3,
    }
}
