/*
 * Holds the service's health reply; protected_service is nullable, so a missing value stays null.
 */
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    public class HealthCheckResult
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "protected_service")]
        public bool? ProtectedService { get; set; }
    }
}
