/*
 * Layouts for the overview page; Balanced is 0, the default.
 */
namespace Guardian.Models.Settings
{
    public enum OverviewLayout
    {
        Balanced = 0,

        Tiles = 1,
    }
}
