/*
 * Holds a single on/off flag, read from the JSON "enabled" key.
 */
using Newtonsoft.Json;
using System;

namespace EAEngine.Policies
{
    [Serializable]
    public class MonitoringOptions
    {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
    }
}
