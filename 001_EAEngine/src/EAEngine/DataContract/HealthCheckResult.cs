/*
 * Health check reply; ProtectedService is nullable, so an unset value serializes as JSON null.
 */
using Newtonsoft.Json;

namespace EAEngine.DataContract
{
    public class HealthCheckResult
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "protected_service")]
        public bool? ProtectedService { get; set; }
    }
}
