/*
 * Update options from JSON. pause_until is parsed as an ISO 8601 date, and both values stay null
 * when absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace EAEngine.Policies
{
    public class Updates
    {
        [JsonProperty("pause_until"), JsonConverter(typeof(IsoDateTimeConverter))]
        public DateTime? PauseUntil { get; set; }

        [JsonProperty("auto_service_updates")]
        public bool? AutoServiceUpdates { get; set; }
    }
}
