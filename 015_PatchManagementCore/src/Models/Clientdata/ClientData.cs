namespace Patch.Management.Core.Models.Clientdata;

/// <summary>
/// One client computer as the server knows it (table ClientDatas). The hostname is the lookup key;
/// the server owns the two dates.
/// </summary>
public class ClientData
{
    public int Id { get; set; }
    public string? Hostname { get; set; }
    public string? Ip { get; set; }
    public string? ClientVersion { get; set; }
    public string? Os { get; set; }
    public string? OsVersion { get; set; }
    public string? Architecture { get; set; }
    public DateTime? FirstSeenDate { get; set; }
    public DateTime? LastSeenDate { get; set; }
}
