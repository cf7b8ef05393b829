/*
 * Request body listing ports, each with a port number, a protocol name and an availability status
 * string, serialized under snake_case keys.
 */
using Newtonsoft.Json;

namespace EAEngine.DataContract
{
    public class PortAvailabilityRequest
    {
        [JsonProperty(PropertyName = "ports")]
        public PortAvailabilityDetails[] Ports { set; get; }
    }

    /// <summary>
    /// Status and Protocol are plain strings; nothing here restricts them to fixed values.
    /// </summary>
    public class PortAvailabilityDetails
    {
        [JsonProperty(PropertyName = "port")]
        public int PortNumber { set; get; }

        [JsonProperty(PropertyName = "protocol")]
        public string Protocol { set; get; }

        /// <summary>
        /// Possible Statuses: [Free, InUse, Unknown]
        /// </summary>
        [JsonProperty(PropertyName = "status")]
        public string Status { set; get; }
    }
}
