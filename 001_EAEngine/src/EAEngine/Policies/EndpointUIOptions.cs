using BribeTro.Payloads;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace EAEngine.Policies
{
    /// <summary>
    /// Adds device-control event display and the control limit flag to the shared interface
    /// options.
    /// </summary>
    [Serializable]
    public class EndpointUIOptions : EndpointInterfaceOptions
    {
        #region Defaults
        private const bool DefaultLimitEndpointAgentControl = false;
        private const bool DefaultDisplayDCEvents = true;
        #endregion
        /// <summary>
        /// If false, allow the user to enable or disable the following:  Tray Icon, RTP Scanning, Threat Scanning, Update Checks.
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty("limit_endpoint_agent_control")]
        public bool LimitEndpointAgentControl { get; set; }

        /// <summary>
        /// Populate makes Json.NET fill in true when the key is absent from the incoming JSON.
        /// </summary>
        [DefaultValue(true)]
        [JsonProperty("display_dc_events", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool DisplayDCEvents { get; set; } = true;
    }
}
