/*
 * How times are shown: Utc, ShipTime or both; Utc is default.
 */
namespace Guardian.Models.Settings
{
    public enum TimeDisplay
    {
        Utc = 0,

        ShipTime = 1,

        Both = 2,
    }
}
