/*
 * Extends the machine sync response with two JSON fields: an optional forced sync interval and a
 * WebSocket endpoint.
 */
using Newtonsoft.Json;
using NebulaCommunication.Contract.Machine;

namespace EAEngine.Boomerang
{
    public class MachineSyncResponseV2 : MachineSyncResponse
    {
        [JsonProperty(PropertyName = "force_sync_interval")]
        public int? ForceSyncInterval { get; set; }

        [JsonProperty(PropertyName = "wss_endpoint")]
        public string WssEndpoint { get; set; }
    }
}
