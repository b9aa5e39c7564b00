/*
 * Records, as JSON with camelCase keys, which source URL and install directory a local file list
 * belongs to, together with its per-file entries.
 */
using System.Text.Json.Serialization;

namespace DDO_Launcher.Models
{
    public class LocalManifest
    {
        [JsonPropertyName("sourceUrl")]
        public string SourceUrl { get; set; } = "";

        [JsonPropertyName("installDir")]
        public string InstallDir { get; set; } = "";

        [JsonPropertyName("files")]
        public List<LocalFileEntry> Files { get; set; } = new List<LocalFileEntry>();
    }
}
