/*
 * Holds a message's JSON text and a type name, which PipeProcessor matches to choose the type to
 * deserialize.
 */
using Newtonsoft.Json;

namespace EAEngine.Pipes
{
    public class Envelope
    {
        [JsonProperty(PropertyName = "type_name")]
        public string TypeName { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }
    }
}
