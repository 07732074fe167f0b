using System;

namespace Guardian.Server.Service.Helpers;

/// <summary>
/// Exception for the background account sync that marks a failure as transient, so
/// the account is simply due for another attempt.
/// </summary>
public sealed class TransientSyncException : Exception
{
    public TransientSyncException(string message) : base(message)
    {
    }

    /// <summary>
    /// Checks the whole InnerException chain, so a transient failure still counts as transient when
    /// it is wrapped by other exceptions. A null argument gives false.
    /// </summary>
    public static bool IsTransient(Exception exception)
    {
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is TransientSyncException)
            {
                return true;
            }
        }
        return false;
    }
}
