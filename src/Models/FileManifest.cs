/*
 * Describes a remote file list read from JSON, with its camelCase keys mapped onto the properties:
 * source URL, install directory and file entries.
 */
using System.Text.Json.Serialization;

namespace DDO_Launcher.Models
{
    public class FileManifest
    {
        /// <summary>
        /// Nullable so a JSON null here deserializes without error.
        /// </summary>
        [JsonPropertyName("generatedAt")]
        public DateTime? GeneratedAt { get; set; }

        [JsonPropertyName("sourceUrl")]
        public string SourceUrl { get; set; } = "";

        [JsonPropertyName("installDir")]
        public string InstallDir { get; set; } = "";

        [JsonPropertyName("files")]
        public List<FileEntry> Files { get; set; } = new List<FileEntry>();
    }
}
