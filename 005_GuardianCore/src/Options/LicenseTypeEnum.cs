/*
 * Lists license tiers numbered from 1, so zero matches no tier.
 */
namespace Guardian.Core.Options;

public enum LicenseTypeEnum
{
    Entry = 1,
    Full = 2,
    Elite = 3,
    OEM = 4,
    SERVICE = 5,
    EsetProtect = 6,
}
