/*
 * JSON models for a single file entry and for an HTTP manifest. The file entry holds name, size,
 * date text and a CRC-32 stored as long, which fits the full unsigned 32-bit range. The manifest
 * pairs an UpdateSettings value with a list of SendFileMessage entries.
 */
using System.Text.Json.Serialization;
using Guardian.Core.Models.Daily;
using Guardian.EfCore.Models.Settings;

namespace Guardian.Core.Models
{
    public class DailyManifest 
    {
        [JsonPropertyName("filename")]
        public string? Filename { get; set; }

        [JsonPropertyName("filesize")]
        public long Filesize { get; set; }

        [JsonPropertyName("filedate")]
        public string? Filedate { get; set; }

        [JsonPropertyName("filecrc32")]
        public long Filecrc32 { get; set; }
    }
    
    public class HTTPManifest 
    {
        [JsonPropertyName("updateType")]
        public UpdateSettings UpdateType { get; set; }

        [JsonPropertyName("manifest")]
        public List<SendFileMessage> Manifest { get; set; }
    }
}
