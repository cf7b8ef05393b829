/*
 * Pairs a command context with a result type and a JSON text, each mapped by Newtonsoft.Json to
 * the snake_case name in its attribute.
 */
using BribeTro;
using Newtonsoft.Json;

namespace EAEngine.Pipes
{
    public class CommandContextWithResults
    {
        [JsonProperty(PropertyName = "command_context")]
        public CommandContext CommandContext { get; set; }

        [JsonProperty(PropertyName = "result_type")]
        public ResultType ResultType { get; set; }

        [JsonProperty(PropertyName = "json")]
        public string Json { get; set; }
    }
}
