// Stands in for the Windows USB device poll (004 Guardian.Client.Service.Processors.UsbDeviceEnumerator:
// WMI Win32_PnPEntity) off Windows: the USB devices the kernel lists under /sys/bus/usb/devices (or
// another folder of that layout), one folder each with idVendor, idProduct and, where the device
// has them, manufacturer, product and serial.
using Guardian.Client.Service.Processors.Interfaces;
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Stubs;

public sealed class UsbDeviceStandIn(string folder) : IUsbDeviceEnumerator
{
    public List<DeviceInfo> GetConnectedUsbDevices(string hostname)
    {
        if (!Directory.Exists(folder)) return [];
        return Directory.GetDirectories(folder)
            .Where(device => File.Exists(Path.Combine(device, "idVendor")))
            .Select(device => new DeviceInfo
            {
                Hostname = hostname,
                Serial = Read(device, "serial"),
                Manufacturer = Read(device, "manufacturer"),
                Model = Read(device, "product"),
                ClassId = $@"USB\VID_{Read(device, "idVendor")?.ToUpperInvariant()}&PID_{Read(device, "idProduct")?.ToUpperInvariant()}",
                LastGroup = "USB",
                LastEventDetails = "Currently connected",
                LastSeen = DateTime.UtcNow,
                Source = DeviceInfoSource.Windows,
            })
            .ToList();
    }

    private static string? Read(string device, string attribute)
    {
        string file = Path.Combine(device, attribute);
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }
}
