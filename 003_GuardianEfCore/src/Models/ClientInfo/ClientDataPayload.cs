using System.Collections.Generic;

namespace Guardian.EfCore.Models.ClientInfo;

/// <summary>
/// Envelope for the device-client-data endpoint. Devices send what they have; ClientInfo
/// is the only required piece. Everything else is optional.
/// </summary>
public class ClientDataPayload
{
    /// <summary>
    /// The only part a device must send. The rest may be null.
    /// </summary>
    public ClientInfo           ClientInfo  { get; set; }
    /// <summary>
    /// Optional. It is null when the device sends no device list.
    /// </summary>
    public List<DeviceInfo>     DeviceInfos { get; set; }
    /// <summary>Immutable computer inventory fact (OS, hardware). Absent from devices that do not send it.</summary>
    public ComputerFacts        Facts       { get; set; }
}
