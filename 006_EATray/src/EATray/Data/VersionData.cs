using Newtonsoft.Json;

namespace EATray.Data
{
    /// <summary>
    /// One component version of the engine's command.engine.versions reply; DisplayName is the
    /// tray's own label.
    /// </summary>
    public class VersionData
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonIgnore]
        public string DisplayName { get; set; }
    }
}
