/*
 * Firewall subscription tiers; Standard is 0, the default value.
 */
namespace Guardian.Models.Utm
{
    public enum UtmType
    {
        Standard,

        Premium,

        Ultimate
    }
}
