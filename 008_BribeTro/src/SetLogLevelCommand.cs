/*
 * JSON payload carrying a log level as a string under "value".
 */
using Newtonsoft.Json;

namespace BribeTro
{
    public class SetLogLevelCommand
    {
        [JsonProperty(PropertyName="value")]
        public string Value { get; set; }
    }
}
