using System;
using System.ComponentModel;
using Newtonsoft.Json;


namespace EAEngine.Policies
{
    [Serializable]
    public class EndpointUIOptions : BribeTro.Payloads.EndpointInterfaceOptions
    {
        private const bool DefaultLimitEndpointAgentControl = false;
        /// <summary>
        /// Shared by the attribute and the initializer, so objects built in code and deserialized
        /// ones agree on true.
        /// </summary>
        private const bool DefaultDisplayDCEvents = true;
        
        /// <summary>
        /// False equals the bool default, so a missing value still reads as false without Populate.
        /// </summary>
        [DefaultValue(DefaultLimitEndpointAgentControl)]
        [JsonProperty("limit_endpoint_agent_control")]
        public bool LimitEndpointAgentControl { get; set; }
        
        // For backward compatibility the default for this option is "true"
        // and it is filled in when the value is missing on deserialization.
        [DefaultValue(DefaultDisplayDCEvents)]
        [JsonProperty(PropertyName = "display_dc_events", 
            DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool DisplayDCEvents { get; set; } = DefaultDisplayDCEvents;
        
    }
}
