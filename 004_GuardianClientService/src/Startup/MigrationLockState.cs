using System.IO;
using System.IO.Pipes;
using Serilog;
using WinFile = System.IO.File;

namespace Guardian.Client.Service.Startup;

/// <summary>
/// Each value is a separate outcome of checking the migration lock.
/// </summary>
public enum MigrationLockState
{
    Free,
    RemovedStale,
    HeldByOtherInstance,
    Recent
}
