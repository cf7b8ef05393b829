/*
 * JSON contract for a machine sync response, mapping snake_case fields to properties through
 * Newtonsoft attributes.
 */
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.Machine
{
    public class MachineSyncResponse
    {
        [JsonProperty(PropertyName = "jobs")]
        public NebulaJob[] Jobs { get; set; }
        [JsonProperty(PropertyName = "polling_interval_seconds")]
        public int PollingIntervalSeconds { get; set; }
        /// <summary>
        /// "id" maps to NebulaMachineId and "uuid" to MachineId, the same mapping used by
        /// RegistrationRequest and ThisResponse.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string NebulaMachineId { get; set; }
        [JsonProperty(PropertyName = "uuid")]
        public string MachineId { get; set; }
        [JsonProperty(PropertyName = "policy_etag")]
        public string PolicyETag { get; set; }
        /// <summary>
        /// Despite its name, this property holds Schedule objects taken from "schedules".
        /// </summary>
        [JsonProperty(PropertyName = "schedules")]
        public Schedule[] ScheduleEtags { get; set; }
        [JsonProperty(PropertyName = "boomerang_endpoint")]
        public string BoomerangEndpoint { get; set; }
        /// <summary>
        /// Nullable, so a missing field stays null instead of 0.
        /// </summary>
        [JsonProperty(PropertyName = "boomerang_reconnect_seconds")]
        public int? BoomerangReconnectSeconds { get; set; }
        [JsonProperty(PropertyName = "license_key")]
        public string LicenseKey { get; set; }
        /// <summary>
        /// marked_for_deletion maps to Uninstall and is null when absent.
        /// </summary>
        [JsonProperty(PropertyName = "marked_for_deletion")]
        public bool? Uninstall { get; set; }
        [JsonProperty(PropertyName = "account_id")]
        public string AccountId { get; set; }
        [JsonProperty(PropertyName = "group_id")]
        public string GroupId { get; set; }
        [JsonProperty(PropertyName = "policy_id")]
        public string PolicyId { get; set; }
    }
}
