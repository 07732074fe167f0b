using System.Collections.Generic;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Client.Service.Processors.Interfaces;

/// <summary>
/// Enumerates connected removable and USB storage devices (ClientInfo upload).
/// </summary>
public interface IUsbDeviceEnumerator
{
    /// <param name="hostname">The host name the devices are reported under.</param>
    List<DeviceInfo>? GetConnectedUsbDevices(string hostname);
}
