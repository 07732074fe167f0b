// Stand-in for the Windows event log (014 EventLogAuthEventSink, source AlbetroPatchManagementServer)
// on Linux: each authentication event is written to the server's log with its id.
using Microsoft.Extensions.Logging;
using Patch.Management.Core.Auth;

namespace PatchManagement.Server.Stubs;

public sealed class LogAuthEventSink(ILogger<LogAuthEventSink> logger) : IAuthEventSink
{
    public void Write(int eventId, AuthEventLevel level, string message) =>
        logger.Log(level switch
        {
            AuthEventLevel.Warning => LogLevel.Warning,
            AuthEventLevel.Error => LogLevel.Error,
            _ => LogLevel.Information
        }, new EventId(eventId), "{Message}", message);
}
