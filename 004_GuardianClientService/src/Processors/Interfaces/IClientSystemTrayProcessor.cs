/*
 * Declares one synchronous call that validates the system tray process.
 */
namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientSystemTrayProcessor
{
    void ValidateSystemTrayProcess();
}
