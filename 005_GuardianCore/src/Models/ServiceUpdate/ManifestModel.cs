/*
 * Update manifest made of a list of parts, each with filename, download URL, hex SHA-256 and an
 * int size that cannot exceed int.MaxValue bytes.
 */
using System.Collections.Generic;

namespace Guardian.Core.Models.ServiceUpdate
{
    public class ManifestModel
    {
        public List<Part>? Parts { get; set; }
    }

    public class Part
    {
        public string? Filename { get; set; }
        public int Filesize { get; set; }
        public string? Url { get; set; }
        /// <summary>
        /// Hex-encoded SHA256 of the part.
        /// </summary>
        public string? Sha256 { get; set; }
    }
}
