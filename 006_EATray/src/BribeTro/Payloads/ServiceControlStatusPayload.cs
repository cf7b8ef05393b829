/*
 * Reads a service control status from the "scan_status" key.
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
