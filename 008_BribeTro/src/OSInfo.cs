/*
 * Remotable operating-system description with snake_case JSON fields. os_details, and the
 * ext_sec_updates string inside it, are left out of serialized JSON when null, so readers must
 * treat both keys as optional.
 */
namespace BribeTro
{
    using System;
    using Newtonsoft.Json;

    public class OSInfo : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "os_platform")]
        public string osPlatform;

        [JsonProperty(PropertyName = "os_version")]
        public string osVersion;

        [JsonProperty(PropertyName = "os_architecture")]
        public string osArchitecture;

        [JsonProperty(PropertyName = "os_release_name")]
        public string osReleaseName;

        [JsonProperty(PropertyName = "os_type")]
        public string osType;

        [JsonProperty(PropertyName = "os_details", NullValueHandling = NullValueHandling.Ignore)]
        public OSDetails osDetails;
    }

    public class OSDetails : MarshalByRefObject
    {
        [JsonProperty(PropertyName = "ext_sec_updates", NullValueHandling = NullValueHandling.Ignore)]
        public string extSecUpdates;
    }
}
