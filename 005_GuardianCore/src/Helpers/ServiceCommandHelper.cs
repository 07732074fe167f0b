using System;
using System.ServiceProcess;

namespace Guardian.Core.Helpers
{
    /// <summary>Reads the state of a local Windows service.</summary>
    public static class ServiceCommandHelper
    {
        /// <summary>
        /// The service's current status; a service that is not registered reads as Stopped.
        /// </summary>
        public static ServiceControllerStatus CheckWindowsServiceStatus(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    return controller.Status;
                }
            }
            catch (InvalidOperationException)
            {
                return ServiceControllerStatus.Stopped;
            }
        }
    }
}
