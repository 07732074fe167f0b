namespace Guardian.Client.Service.Helpers;

/// <summary>
/// The signed-in user's session, in which the service starts the tray: whether there is one, whether
/// a program runs, and starting a program in it.
/// </summary>
public interface IUserSession
{
    bool HasActiveUserSession();

    bool IsRunning(string executable);

    /// <summary>False with the reason when the program could not be started.</summary>
    bool StartProcessAsCurrentSession(string executable, out string? failure);
}
