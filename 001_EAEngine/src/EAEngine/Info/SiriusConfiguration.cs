/*
 * Channel and channel source strings, serialized under the channel and channel_source keys.
 */
using Newtonsoft.Json;

namespace EAEngine.Info
{
    public struct SiriusConfiguration
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }
        [JsonProperty("channel_source")]
        public string ChannelSource { get; set; }
    }
}
