/*
 * Reads the installed antivirus and firewall products, and maps each drive letter to a media
 * string.
 */
using Guardian.EfCore.Models.ClientInfo;

namespace Guardian.Core.Helpers.ComputerFacts;

public interface IWmiFactsHelper
{
    List<ComputerAvProductFact> GetAvProducts();

    List<ComputerFirewallProductFact> GetFirewallProducts();

    Dictionary<char, string> GetVolumeMedia();
}
