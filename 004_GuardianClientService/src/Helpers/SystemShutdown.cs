using System.Threading;

namespace Guardian.Client.Service.Helpers;

/// <summary>
/// Whether the operating system is shutting down. <see cref="ClientServiceLifetime"/> sets this
/// in its shutdown handler before the base shutdown runs.
///
/// <para>While this is true the service must not issue new requests to the server or start other
/// new work. The flag clears on the next process start.</para>
/// </summary>
internal static class SystemShutdown
{
    /// <summary>
    /// Only 0 or 1; an int so Volatile can read and write it.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Volatile, so a flag set on the shutdown thread is seen at once by job threads without a
    /// lock.
    /// </summary>
    public static bool HasStarted => Volatile.Read(ref _started) == 1;

    internal static void Signal() => Volatile.Write(ref _started, 1);

    /// <summary>For tests. The production flag clears by dying with the process.</summary>
    internal static void ResetForTests() => Volatile.Write(ref _started, 0);
}
