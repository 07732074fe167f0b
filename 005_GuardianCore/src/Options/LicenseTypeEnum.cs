namespace Guardian.Core.Options;

public enum LicenseTypeEnum
{
    Entry = 1,
    Full = 2,
    Elite = 3,
}
