/*
 * JSON payload for a diagnostics request. The "path" key maps to DestinationDirectory, not to a
 * property named Path.
 */
using Newtonsoft.Json;

namespace BribeTro
{
    public class DiagData
    {
        [JsonProperty(PropertyName = "path")]
        public string DestinationDirectory { get; set; }

        [JsonProperty(PropertyName = "userTemp")]
        public string UserTemp { get; set; }

        [JsonProperty(PropertyName = "filename")]
        public string Filename { get; set; }
    }
}
