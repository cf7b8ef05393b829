/*
 * Remotable network snapshot: host, domain and DHCP scope names, directory object identifiers, and
 * a MAC address, description and IP list for each adapter. nics and ips have no JsonProperty, so
 * Json.NET writes them under their field names.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro
{
    public class NetInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "host_name")]
        public string hostName;

        [JsonProperty(PropertyName = "domain_name")]
        public string domainName;

        [JsonProperty(PropertyName = "dhcp_scope_name")]
        public string dhcpScopeName;

        [JsonProperty(PropertyName = "object_guid")]
        public string objectGuid;

        [JsonProperty(PropertyName="object_sid")]
        public string objectSid;

        public NicInfo[] nics;

    }

    public class NicInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "mac_address")]
        public string macAddress;

        [JsonProperty(PropertyName = "description")]
        public string description;

        public string[] ips;
    }
}
