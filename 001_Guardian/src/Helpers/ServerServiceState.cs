/*
 * States of the server service, including not installed and unknown.
 */
namespace Guardian.Helpers
{
    public enum ServerServiceState
    {
        Running,
        Starting,
        Stopped,
        Stopping,
        NotInstalled,
        Unknown
    }
}
