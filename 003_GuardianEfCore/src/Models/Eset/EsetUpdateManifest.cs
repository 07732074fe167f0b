/*
 * Mirrors an update manifest read as JSON. The manifest holds a server time and URL and a list of
 * updates. Each update has an integer version, a signature date and per-architecture file lists.
 * Each file has a name, a size and its CRC-32 and SHA-256 values. The property names are lower
 * case with underscores, so System.Text.Json's default matching binds them to keys of the same
 * spelling without attributes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace Guardian.EfCore.Models.Eset
{
    #region ESET Update Manifest
    public class EsetUpdateManifest
    {
        public string             server_time { get; set; }
        public string             server_url  { get; set; }
        public List<EsetUpdate>   updates     { get; set; }

        public class EsetUpdate
        {
            /// <summary>
            /// Each nested type carries a database-generated Id hidden from JSON, so it can be
            /// stored as a row while the key never appears in the manifest.
            /// </summary>
            [Key]
            [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
            [JsonIgnore] public long? Id     { get; set; }

            public int version { get; set; }
            public string signature_date { get; set; }
            public Files files { get; set; }
        }

        public class Files
        {
            [Key]
            [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
            [JsonIgnore] public long? Id { get; set; }
            public  List<UpdateFile> x64 { get; set; }
            public  List<UpdateFile> x86 { get; set; }
        }

        public class UpdateFile
        {
            [Key]
            [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
            [JsonIgnore] public long?  Id     { get; set; }

            public string filename { get; set; }
            public int    size     { get; set; }
            public long   crc32    { get; set; }
            public string sha256   { get; set; }
        }
    }
    #endregion
}
