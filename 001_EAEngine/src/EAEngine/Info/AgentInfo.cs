/*
 * Agent status report serialized to JSON with snake_case keys: host and domain identity, OS and
 * version details, network interfaces, plugins, schedules, alerts, and nested Active Directory,
 * Sirius and update data. The Serializable attribute marks these types for .NET runtime
 * serialization as well, while the JSON shape comes only from the JsonProperty names.
 */
using BribeTro;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace EAEngine.Info
{
    [Serializable]
    public class AgentInfo
    {
        [JsonProperty("account_token")]
        public string AccountToken { get; set; }

        [JsonProperty("domain_name")]
        public string DomainName { get; set; }

        [JsonProperty("host_name")]
        public string HostName { get; set; }

        [JsonProperty("fully_qualified_host_name")]
        public string FullyQualifiedHostName { get; set; }

        /// <summary>
        /// ProxyEnabled is nullable, so an unset value is written as JSON null rather than false.
        /// </summary>
        [JsonProperty("proxy_enabled")]
        public bool? ProxyEnabled { get; set; }

        [JsonProperty("dhcp_scope_name")]
        public string DHCPScopeName { get; set; }

        [JsonProperty("os_info")]
        public OSInfo OSInfo { get; set; }

        [JsonProperty("engine_version")]
        public string EngineVersion { get; set; }

        [JsonProperty("service_version")]
        public string ServiceVersion { get; set; }

        [JsonProperty("tray_version")]
        public string[] TrayVersion { get; set; }

        [JsonProperty("object_guid")]
        public string ObjectGuid { get; set; }

        [JsonProperty("object_sid")]
        public string ObjectSid { get; set; }

        [JsonProperty("culture")]
        public string Culture { get; set; }

        [JsonProperty("last_user")]
        public string LastUser { get; set; }

        [JsonProperty("time_zone")]
        public string TimeZone { get; set; }

        [JsonProperty("policy_etag")]
        public string PolicyEtag { get; set; }

        [JsonProperty("agent_machine_id")]
        public string AgentMachineId { get; set; }

        [JsonProperty("serial_number")]
        public string SerialNumber { get; set; }

        /// <summary>
        /// Nics, Plugins, SoftwareUpdatePending and ActiveDirectory are dropped from the JSON when
        /// null; every other property is written even when null.
        /// </summary>
        [JsonProperty("nics", NullValueHandling = NullValueHandling.Ignore)]
        public NicInfo[] Nics { get; set; }

        /// <summary>
        /// Plugins and SoftwareUpdatePending are typed object, so whatever value is assigned is
        /// serialized according to its runtime type.
        /// </summary>
        [JsonProperty("plugins", NullValueHandling = NullValueHandling.Ignore)]
        public object Plugins { get; set; }

        [JsonProperty("software_update_pending", NullValueHandling = NullValueHandling.Ignore)]
        public object SoftwareUpdatePending { get; set; }

        [JsonProperty("schedules")]
        public IEnumerable<AgentScheduleInfo> Schedules { get; set; }

        [JsonProperty("net_framework_versions")]
        public IEnumerable<string> NetFrameworkVersions { get; set; }

        [JsonProperty("alerts")]
        public Alerts Alerts { get; set; }

        /// <summary>
        /// SiriusConfiguration is a struct, so this property is never null and always serializes as
        /// an object, with null channel fields when unset.
        /// </summary>
        [JsonProperty("sirius_configuration")]
        public SiriusConfiguration SiriusConfiguration { get; set; }

        [JsonProperty("active_directory", NullValueHandling = NullValueHandling.Ignore)]
        public ActiveDirectoryInfo ActiveDirectory { get; set; }

        /// <summary>
        /// The global:: prefix resolves EAEngine.Policies.Updates from the root namespace,
        /// independent of the enclosing EAEngine.Info namespace.
        /// </summary>
        [JsonProperty("ea_updates")]
        public global::EAEngine.Policies.Updates EndpointAgentUpdates { get; set; }
    }

    [Serializable]
    public class AgentScheduleInfo
    {
        [JsonProperty("schedule_id")]
        public string ScheduleId { get; set; }

        [JsonProperty("schedule_etag")]
        public string ScheduleETag { get; set; }
    }

    [Serializable]
    public class Alerts
    {
        /// <summary>
        /// Codes is a public field rather than a property, and its JsonProperty still maps it to
        /// the codes key.
        /// </summary>
        [JsonProperty("codes")]
        public IEnumerable<string> Codes;
    }
}
