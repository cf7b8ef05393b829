using Newtonsoft.Json;

namespace EAEngine.DataContract
{
    /// <summary>
    /// Result endpoint configuration request
    /// </summary>
    public class EndpointConfigurationResult
    {
        /// <summary>
        /// Agent log level
        /// </summary>
        [JsonProperty (PropertyName = "log_level")]
        public string LogLevel { get; set; }

        /// <summary>
        /// Connect using proxy defined in system
        /// </summary>
        [JsonProperty (PropertyName = "use_proxy")]
        public bool UseProxy { get; set; }

        /// <summary>
        /// Proxy server - name or IP
        /// </summary>
        [JsonProperty (PropertyName = "proxy_server")]
        public string ProxyServer { get; set; }

        /// <summary>
        /// Proxy server port
        /// </summary>
        [JsonProperty (PropertyName = "proxy_port")]
        public int? ProxyPort { get; set; }

        /// <summary>
        /// Proxy server uses HTTP authentication
        /// </summary>
        [JsonProperty (PropertyName = "proxy_uses_auth") ]
        public bool? ProxyUsesAuth { get; set; }

        /// <summary>
        /// Proxy server HTTP auth user name
        /// </summary>
        [JsonProperty (PropertyName = "proxy_username")]
        public string ProxyUsername { get; set; }

        /// <summary>
        /// Proxy server HTTP auth password
        /// </summary>
        [JsonProperty (PropertyName = "proxy_password")]
        public string ProxyPassword { get; set; }

        /// <summary>
        /// Nebula JWT Authorization token
        /// </summary>
        [JsonProperty (PropertyName = "nebula_jwt")]
        public string NebulaJWT { get; set; }

        /// <summary>
        /// Nebula account ID
        /// </summary>
        [JsonProperty (PropertyName = "nebula_account_id")]
        public string NebulaAccountId { get; set; }

        /// <summary>
        /// Nebula machine ID
        /// </summary>
        [JsonProperty (PropertyName = "nebula_machine_id")]
        public string NebulaMachineId { get; set; }

        /// <summary>
        /// Nebula machine name
        /// </summary>
        [JsonProperty (PropertyName = "nebula_machine_name")]
        public string NebulaMachineName { get; set; }

        /// <summary>
        ///  Nebula group ID
        /// </summary>
        [JsonProperty(PropertyName = "nebula_group_id")]
        public string NebulaGroupId { get; set; }

        /// <summary>
        /// Nebula origin
        /// </summary>
        [JsonProperty(PropertyName = "nebula_origin")]
        public string NebulaOrigin { get; set; }

        /// <summary>
        /// Nebula policy ID
        /// </summary>
        [JsonProperty(PropertyName = "nebula_policy_id")]
        public string NebulaPolicyId { get; set; }

        /// <summary>
        /// Nebula policy ETag
        /// </summary>
        [JsonProperty(PropertyName = "nebula_policy_etag")]
        public string NebulaPolicyETag { get; set; }


        /// <summary>
        /// Nebula endpoint agent version
        /// </summary>
        [JsonProperty(PropertyName = "nebula_ea_version")]
        public string NebulaEAVersion { get; set; }

        /// <summary>
        /// Nebula endpoint agent plugin version
        /// </summary>
        [JsonProperty(PropertyName = "nebula_ea_plugin_version")]
        public string NebulaEAPluginVersion { get; set; }

    }
}
