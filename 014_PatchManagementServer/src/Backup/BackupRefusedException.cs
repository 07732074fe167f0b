namespace Patch.Management.Server.Backup;

/// <summary>
/// A <see cref="BackupStore"/> operation refused to proceed with a structured reason. The
/// <see cref="BackupStoreResult"/> describing the refusal travels with the exception.
/// </summary>
internal sealed class BackupRefusedException : Exception
{
    /// <summary>
    /// The refusal's error text becomes the exception message, so logs show the reason without
    /// unpacking Result.
    /// </summary>
    public BackupRefusedException(BackupStoreResult result) : base(result.Error) {
        Result = result;
    }

    public BackupStoreResult Result { get; }
}

internal static class BackupRefusedExtensions
{
    /// <summary>
    /// Await <paramref name="work"/> and, if it throws a <see cref="BackupRefusedException"/>,
    /// return the result carried by that exception.
    /// </summary>
    public static async Task<BackupStoreResult> CatchRefused(this Task<BackupStoreResult> work)
    {
        try {
            // Only BackupRefusedException is turned into a result; any other exception still
            // propagates to the caller.
            return await work;
        } catch (BackupRefusedException refused) {
            return refused.Result;
        }
    }
}
