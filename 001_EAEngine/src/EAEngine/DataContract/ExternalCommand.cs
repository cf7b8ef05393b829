using Newtonsoft.Json;

namespace EAEngine.DataContract
{
    /// <summary>
    /// Agent external command
    /// </summary>
    public class ExternalCommand
    {
        /// <summary>
        /// Command name
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Executable full file path
        /// </summary>
        [JsonProperty("executable_path")]
        public string ExecutablePath { get; set; }

        /// <summary>
        /// Command line
        /// </summary>
        [JsonProperty("command_line")]
        public string CommandLine { get; set; }
    }
}
