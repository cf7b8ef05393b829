/*
 * Describes an external program by name, executable path and command line, mapped to JSON with
 * snake_case names.
 */
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    public class ExternalCommand
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("executable_path")]
        public string ExecutablePath { get; set; }
        [JsonProperty("command_line")]
        public string CommandLine { get; set; }

        public override string ToString()
        {
            // Each value is quoted, and a null one prints as empty quotes.
            return $"Name: \"{Name}\", Executable Path: \"{ExecutablePath}\", Command Line: \"{CommandLine}\"";
        }
    }
}
