/*
 * Serializable notice of a plugin's new state under the JSON name new_state; ToString gives
 * invariant-culture "NewState: X" text.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    [Serializable]
    public class ScannerStateChangePayload
    {
        [JsonProperty(PropertyName = "new_state")]
        public PluginState NewState { get; set; }
        
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "NewState: {0}", NewState.ToString());
        }
    }
}
