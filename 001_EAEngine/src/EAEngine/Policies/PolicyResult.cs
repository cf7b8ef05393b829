/*
 * Carries boolean outcome flags and an UpdateResponse, serialized by Newtonsoft.Json under the
 * snake_case names in each JsonProperty attribute. A new instance has every flag false and the
 * response null, so only the values that are set say anything.
 */
using Sirius;
using Newtonsoft.Json;

namespace EAEngine.Policies
{
    public class PolicyResult
    {
        [JsonProperty("loaded_from_disk")]
        public bool LoadedFromDisk { get; set; }

        [JsonProperty("failed_from_nebula")]
        public bool FailedFromNebula { get; set; }

        [JsonProperty("restart_necessary")]
        public bool RestartNecessary { get; set; }

        [JsonProperty("retry_later")]
        public bool RetryLater { get; set; }

        [JsonProperty("plugin_updates_available")]
        public bool PluginUpdatesAvailable { get; set; }

        [JsonProperty("sirius_response")]
        public UpdateResponse SiriusResponse { get; set; }

        [JsonProperty("is_canceled")]
        public bool IsCanceled { get; set; }

        [JsonProperty("service_engine_update_pending")]
        public bool ServiceEngineUpdatePending { get; set; }
    }
}
