/*
 * Active Directory details for a user and a machine, each given as display name, distinguished
 * name and SAM account name.
 */
using Newtonsoft.Json;
using System;

namespace EAEngine.Info
{
    [Serializable]
    public class ActiveDirectoryInfo
    {
        /// <summary>
        /// When User or Machine is null its key is omitted from the JSON rather than written as
        /// null.
        /// </summary>
        [JsonProperty("user", NullValueHandling = NullValueHandling.Ignore)]
        public ActiveDirectoryMember User { get; set; }

        [JsonProperty("machine", NullValueHandling = NullValueHandling.Ignore)]
        public ActiveDirectoryMember Machine { get; set; }
    }

    [Serializable]
    public class ActiveDirectoryMember
    {
        [JsonProperty("display_name")]
        public string DisplayName { get; set; }

        [JsonProperty("distinguished_name")]
        public string DistinguishedName { get; set; }

        [JsonProperty("sam_account_name")]
        public string SamAccountName { get; set; }
    }
}
