using System.Collections.Generic;
using Newtonsoft.Json;

namespace EACmd.DataContract.Responses
{
    /// <summary>
    /// The service's answer to the versions command: one entry per component.
    /// </summary>
    public class VersionsResult
    {
        [JsonProperty("versions")]
        public List<VersionEntry> Versions { get; set; }
    }

    public class VersionEntry
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }
}
