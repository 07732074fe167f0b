/*
 * One setup call; forceRun defaults to false, and it returns a bool.
 */
using System.Threading.Tasks;

namespace Guardian.Client.Service.Processors.Interfaces;

public interface IClientEsetProtectProcessor
{
    Task<bool> RunEsetProtectSetup(bool forceRun = false);
}
