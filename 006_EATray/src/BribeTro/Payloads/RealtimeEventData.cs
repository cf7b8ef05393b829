/*
 * Maps a flat JSON object of event details onto properties named after snake_case keys. Only
 * block_type is read as an integer. Every other value, including dates, ports and hashes, is kept
 * as the text that was sent, with no parsing or checks here.
 */
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    public class RealtimeEventData
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }

        [JsonProperty(PropertyName = "clean_status")]
        public string CleanStatus { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        /// <summary>
        /// The only numeric field, so it cannot be null. An event without this key leaves it at 0.
        /// </summary>
        [JsonProperty(PropertyName = "block_type")]
        public int BlockType { get; set; }

        [JsonProperty(PropertyName = "threat_name")]
        public string ThreatName { get; set; }

        [JsonProperty(PropertyName = "source")]
        public string Source { get; set; }

        /// <summary>
        /// Kept as the raw string from the payload, so no date format is assumed or enforced by
        /// this class.
        /// </summary>
        [JsonProperty(PropertyName = "date_detected")]
        public string DateDetected { get; set; }

        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        [JsonProperty(PropertyName = "detection_id")]
        public string DetectionId { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        [JsonProperty(PropertyName = "ip")]
        public string Ip { get; set; }

        /// <summary>
        /// Stored as text rather than a number, so whatever the sender wrote is passed on
        /// unchanged.
        /// </summary>
        [JsonProperty(PropertyName = "port")]
        public string Port { get; set; }

        [JsonProperty(PropertyName = "process_name")]
        public string ProcessName { get; set; }

        [JsonProperty(PropertyName = "app_display_name")]
        public string AppDisplayName { get; set; }

        [JsonProperty(PropertyName = "protection_technique")]
        public string ProtectionTechnique { get; set; }

        [JsonProperty(PropertyName = "protection_layer")]
        public string ProtectionLayer { get; set; }

        /// <summary>
        /// Read from its own key, separate from "md5" below, so one event can fill both properties
        /// independently.
        /// </summary>
        [JsonProperty(PropertyName = "exploit_md5_hash")]
        public string ExploitMD5Hash { get; set; }

        [JsonProperty(PropertyName = "md5")]
        public string MD5 { get; set; }

        [JsonProperty(PropertyName = "sha256")]
        public string SHA256 { get; set; }

        [JsonProperty(PropertyName = "rule_id")]
        public string RuleId { get; set; }

        [JsonProperty(PropertyName = "threat_category")]
        public string ThreatCategory { get; set; }

        [JsonProperty(PropertyName = "action_taken")]
        public string ActionTaken { get; set; }
    }
}
