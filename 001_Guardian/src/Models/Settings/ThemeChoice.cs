/*
 * Theme options; Light is 0, so it is the default value.
 */
namespace Guardian.Models.Settings
{
    public enum ThemeChoice
    {
        Light = 0,

        Dark = 1,

        Windows = 2,
    }
}
