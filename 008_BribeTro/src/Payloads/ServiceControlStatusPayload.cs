/*
 * Carries a service control status, serialized under the JSON name scan_status.
 */
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    public class ServiceControlStatusPayload
    {
        [JsonProperty("scan_status")]
        public ServiceControlStatusEnum ServiceControlStatus { get; set; }
    }
}
