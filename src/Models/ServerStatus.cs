/*
 * Maps one server entry from a status JSON payload, whose keys use the same PascalCase spelling as
 * the properties, and adds a one-line text for display.
 */
using System.Text.Json.Serialization;

namespace DDO_Launcher.Models
{
    public class ServerStatus
    {
        [JsonPropertyName("Id")]
        public int Id { get; set; }

        [JsonPropertyName("Name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("Brief")]
        public string Brief { get; set; } = "";

        [JsonPropertyName("TrafficLevel")]
        public int TrafficLevel { get; set; }

        [JsonPropertyName("TrafficName")]
        public string TrafficName { get; set; } = "";

        [JsonPropertyName("Addr")]
        public string Addr { get; set; } = "";

        [JsonPropertyName("MaxLoginNum")]
        public int MaxLoginNum { get; set; }

        [JsonPropertyName("LoginNum")]
        public int LoginNum { get; set; }

        [JsonPropertyName("Port")]
        public int Port { get; set; }

        [JsonPropertyName("RpcPort")]
        public int RpcPort { get; set; }

        [JsonPropertyName("IsHide")]
        public bool IsHide { get; set; }

        [JsonPropertyName("PreventLogin")]
        public bool PreventLogin { get; set; }

        /// <summary>
        /// Example: Name "Alpha", Brief "(EU)", LoginNum 12 and MaxLoginNum 200 give "Alpha (EU):
        /// 12/200"; an empty Brief leaves "Alpha : 12/200".
        /// </summary>
        public string DisplayText => $"{Name} {Brief}: {LoginNum}/{MaxLoginNum}";
    }
}
