/*
 * Update methods numbered from 1; ProductFeatures defaults to Weekly.
 */
namespace Guardian.Models.Settings
{
    public enum UpdateSettings
    {
        Daily = 1,

        Weekly = 2,

        Pop3 = 3,

        IMAP = 4,

        ExternalMailClient = 5
    }
}
