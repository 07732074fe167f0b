using System.Threading;
using System.Threading.Tasks;

namespace Guardian.Core.Helpers
{
    /// <summary>
    /// Lets only one caller at a time work on the folders the antivirus product may quarantine.
    /// </summary>
    public static class EsetFolderGate
    {
        /// <summary>
        /// One count: callers must pair each WaitAsync with exactly one Release, or later callers
        /// block or Release throws.
        /// </summary>
        private static readonly SemaphoreSlim _gate = new(1, 1);

        public static Task WaitAsync(CancellationToken ct = default) => _gate.WaitAsync(ct);
        public static void Release() => _gate.Release();
    }
}
