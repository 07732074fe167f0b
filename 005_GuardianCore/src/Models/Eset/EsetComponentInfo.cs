/*
 * Plain record for one component: name, installed and running flags, and an optional version.
 */
namespace Guardian.Core.Models.Eset
{
    public class EsetComponentInfo
    {
        public string Name { get; set; }
        public bool Installed { get; set; }
        public bool Running { get; set; }
        public string? Version { get; set; }
    }
}
