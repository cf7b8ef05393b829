/*
 * JSON contract describing one machine: its group, OS details, timestamps, host and domain names,
 * directory identifiers and network cards. Each property maps to a snake_case field through
 * Newtonsoft attributes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NebulaCommunication.Contract.User
{
    public class MachineNetworkInfo
    {
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }
        [JsonProperty(PropertyName = "group_id")]
        public string GroupId { get; set; }
        [JsonProperty(PropertyName = "uuid")]
        public string Uuid { get; set; }
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        /// <summary>
        /// A non-nullable bool, so a missing field deserializes as false.
        /// </summary>
        [JsonProperty(PropertyName = "online")]
        public bool IsOnline { get; set; }
        [JsonProperty(PropertyName = "os_architecture")]
        public string OsArchitecture { get; set; }
        [JsonProperty(PropertyName = "os_platform")]
        public string OsPlatform { get; set; }
        [JsonProperty(PropertyName = "os_release_name")]
        public string OsReleaseName { get; set; }
        /// <summary>
        /// A non-nullable DateTime, so a missing field leaves DateTime.MinValue. Its Kind depends
        /// on how Newtonsoft parses the text.
        /// </summary>
        [JsonProperty(PropertyName = "last_seen_at")]
        public DateTime LastSeenUTC { get; set; }
        [JsonProperty(PropertyName = "created_at")]
        public DateTime CreatedUTC { get; set; }
        [JsonProperty(PropertyName = "updated_at")]
        public DateTime UpdatedUTC { get; set; }
        [JsonProperty(PropertyName = "host_name")]
        public string HostName { get; set; }            // OS hostname not FQDN
        [JsonProperty(PropertyName = "domain_name")]
        public string DomainName { get; set; }
        [JsonProperty(PropertyName = "fully_qualified_host_name")]
        public string FQDN { get; set; }
        [JsonProperty(PropertyName = "object_guid")]
        public string ObjectGuid { get; set; }
        [JsonProperty(PropertyName = "object_sid")]
        public string ObjectSid { get; set; }
        /// <summary>
        /// A bool, not an address: true or false read from syslog_proxy_endpoint.
        /// </summary>
        [JsonProperty(PropertyName = "syslog_proxy_endpoint")]
        public bool SyslogProxyEndpoint { get; set; }
        /// <summary>
        /// Null when the nics field is absent.
        /// </summary>
        [JsonProperty(PropertyName = "nics")]
        public IEnumerable<NetworkInterfaceCard> Nics { get; set; }

    }

    /// <summary>
    /// One network card: its MAC address, description and IP addresses as strings.
    /// </summary>
    public class NetworkInterfaceCard
    {
        [JsonProperty(PropertyName = "mac_address")]
        public string MacAddress { get; set; }

        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Null when ips is absent; each entry is kept as raw text.
        /// </summary>
        [JsonProperty(PropertyName = "ips")]
        public IEnumerable<string> Ips { get; set; }
    }
}
