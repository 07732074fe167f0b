/*
 * Holds the four user preferences that IrisService and the view models read through
 * SettingsHelper.
 */
namespace IRIS.Models
{
    public class AppSettings
    {
        public bool AutomaticallyDeleteInfectedFiles { get; set; }

        public bool AvoidIdenticalEntries { get; set; }

        public int RecheckDelay { get; set; }

        public string IrisEndpointUrl { get; set; }
    }
}
