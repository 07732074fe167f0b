/*
 * Sealed exception for an unreachable server; the second constructor keeps the underlying
 * exception as InnerException.
 */
namespace Guardian.Clients.GuardianServerService;

public sealed class ServerUnreachableException : Exception
{
    public ServerUnreachableException(string message)
        : base(message)
    {
    }

    public ServerUnreachableException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
