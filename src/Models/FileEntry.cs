using System.Text.Json.Serialization;

namespace DDO_Launcher.Models
{
    /// <summary>
    /// One file of the server's listing. Path starts with the install folder (e.g. "ddon/ddo.exe");
    /// Mtime stays null when the listing omits it.
    /// </summary>
    public class FileEntry
    {
        [JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [JsonPropertyName("size")]
        public long Size { get; set; }

        [JsonPropertyName("mtime")]
        public DateTime? Mtime { get; set; }
    }
}
