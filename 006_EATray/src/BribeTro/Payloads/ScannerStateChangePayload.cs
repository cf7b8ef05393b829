/*
 * Carries the plugin state from "new_state" and formats it as "NewState: X" in the invariant
 * culture.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace BribeTro.Payloads
{
    [Serializable]
    public class ScannerStateChangePayload
    {
        [JsonProperty(PropertyName = "new_state")]
        public PluginState NewState { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "NewState: {0}", NewState);
        }
    }
}
