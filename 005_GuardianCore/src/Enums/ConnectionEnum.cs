/*
 * Identifies the kind of exchange carried on a connection. Values are numbered explicitly from 1,
 * and no member has the value 10.
 */
namespace Guardian.Core.Enums;

public enum ConnectionEnum
{
    EsetLogs = 1,
    ClientInfo = 2,
    SyncSettings = 3,
    SyncEsetUpdates = 4,
    SyncEsetLicenses = 5,
    SyncLogcollector = 6,
    ClientShutdown = 7,
    SyncApplicationLogs = 8,
    
    SyncEsetSettingsXml = 9,
    SyncResearchFile = 11,
    // ReSharper disable once InconsistentNaming
    SyncDeviceControlXml = 12
}
