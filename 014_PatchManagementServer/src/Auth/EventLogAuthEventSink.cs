using System.Runtime.Versioning;

using Microsoft.Extensions.Logging;

using Patch.Management.Core.Auth;

namespace Patch.Management.Server.Auth;

/// <summary>The Windows implementation: an event source named after the service, under the
/// Application log.</summary>
[SupportedOSPlatform("windows")]
public sealed class EventLogAuthEventSink(ILogger<EventLogAuthEventSink> logger) : IAuthEventSink
{
    /// <summary>
    /// Event source that entries are written under; any rename changes where existing entries
    /// appear.
    /// </summary>
    public const string Source = "AlbetroPatchManagementServer";
    /// <summary>
    /// Zero until the first write failure, then one for the life of the sink; no later failure
    /// resets it.
    /// </summary>
    private int _failed;

    public void Write(int eventId, AuthEventLevel level, string message)
    {
        try
        {
            // Any level other than Warning or Error is written as Information.
            var type = level switch
                       {
                           AuthEventLevel.Warning => System.Diagnostics.EventLogEntryType.Warning,
                           AuthEventLevel.Error => System.Diagnostics.EventLogEntryType.Error,
                           _ => System.Diagnostics.EventLogEntryType.Information
                       };
            // A failure here is caught and never reaches the caller, so one sign-in event goes
            // unrecorded.
            System.Diagnostics.EventLog.WriteEntry(Source, message, type, eventId);
        }
        catch (Exception ex)
        {
            // Logged once (not once per event) so a broken Event Log channel can't spam.
            if (Interlocked.Exchange(ref _failed, 1) == 0)
            {
                logger.LogWarning("Could not write auth event {EventId} to the Application log: {Message}", eventId, ex.Message);
            }
        }
    }
}
