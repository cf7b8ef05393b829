/*
 * Defines the JSON shape of one exclusion: its value, its kind, which protections it applies to,
 * and an id and etag. Newtonsoft attributes map each property to a snake_case key.
 * ExclusionStorage holds a sequence of these, so these key names are what gets stored and read
 * back.
 */
using System;


namespace NebulaExclusions.DataContract
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Each flag is a nullable bool, so deserializing JSON with the key missing leaves null, a
    /// third state apart from true and false.
    /// </summary>
    [Serializable]
    public class ExcludeFromOptions
    {
        [JsonProperty(PropertyName = "exploit_protection")]
        public bool? ExploitProtection { get; set; }

        [JsonProperty(PropertyName = "malware_protection")]
        public bool? MalwareProtection { get; set; }

        [JsonProperty(PropertyName = "ransomware_protection")]
        public bool? RansomwareProtection { get; set; }

        [JsonProperty(PropertyName = "website_protection")]
        public bool? WebsiteProtection { get; set; }

        [JsonProperty(PropertyName = "suspicious_activity")]
        public bool? SuspiciousActivity { get; set; }

        [JsonProperty(PropertyName = "bruteforce_protection")]
        public bool? BruteForceProtection { get; set; }
    }

    [Serializable]
    public class Exclusion
    {
        [JsonProperty(PropertyName = "value")]
        public string Value { get; set; }

        [JsonProperty(PropertyName = "type")]
        public ExclusionType Type { get; set; }

        [JsonProperty(PropertyName = "exclude_from")]
        public ExcludeFromOptions ExcludeFrom { get; set; }

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "etag")]
        public string Etag { get; set; }
    }

    /// <summary>
    /// Members take implicit values from 0 in declaration order, so Uknown is 0 and is what Type
    /// holds when "type" is absent. If the enum is written as numbers, inserting or reordering
    /// members changes the meaning of stored data.
    /// </summary>
    public enum ExclusionType
    {
        Uknown,
        ExclusionTypePathFile,
        ExclusionTypePathFolder,
        ExclusionTypePathWildcard,
        ExclusionTypeRegistry,
        ExclusionTypeFileExtension,
        ExclusionTypeWebDomain,
        ExclusionTypeWebIP,
        ExclusionTypeWebProcess,
        ExclusionTypeRansomFile,
        ExclusionTypeRansomHash,
        ExclusionTypeRansomPath,
        ExclusionTypeRansomPid,
        ExclusionTypeExploit,
        ExclusionTypeCommandLine,
        ExclusionTypeDetectionName,
        ExclusionTypeDeviceControl,
        ExclusionTypeComputerName,
    }

}
