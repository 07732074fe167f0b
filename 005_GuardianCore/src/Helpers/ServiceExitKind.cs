/*
 * Distinguishes a crash at startup, a later crash and a stop that timed out.
 */
namespace Guardian.Core.Helpers;

public enum ServiceExitKind
{
    StartupCrash,
    Crash,
    StopTimedOut
}
