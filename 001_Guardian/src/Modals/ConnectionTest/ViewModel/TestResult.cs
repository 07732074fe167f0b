using System.Net.NetworkInformation;

namespace Guardian.Modals.ConnectionTest.ViewModel;

/// <summary>
/// The server's answer to one ping or one traceroute probe: the address that answered, the ping
/// status and any text the server added.
/// </summary>
public class TestResult
{
    public string? IpAddress { get; set; }

    public IPStatus Status { get; set; }

    public string? AdditionalInfo { get; set; }
}
