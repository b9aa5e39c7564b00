using System.Text.Json.Serialization;

namespace DDO_Launcher.Models
{
    /// <summary>
    /// What the launcher recorded of one installed file. Sha256 and the mtimes stay null for
    /// entries that were not downloaded by the launcher itself.
    /// </summary>
    public class LocalFileEntry
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("serverMtime")]
        public DateTime? ServerMtime { get; set; }

        [JsonPropertyName("localMtime")]
        public DateTime? LocalMtime { get; set; }
    }
}
