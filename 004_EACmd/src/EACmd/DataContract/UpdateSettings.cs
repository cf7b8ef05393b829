using System.Collections.Generic;
using Newtonsoft.Json;

namespace EACmd.DataContract
{
    /// <summary>
    /// Carries an action name and a map of setting names to values; RunFirewallStopCommand sends it
    /// with only settings filled.
    /// </summary>
    public class UpdateSettings
    {
        [JsonProperty(PropertyName = "action")]
        public string Action { get; set; }

        [JsonProperty(PropertyName = "settings")]
        public Dictionary<string, string> Settings { get; set; }
    }
}
