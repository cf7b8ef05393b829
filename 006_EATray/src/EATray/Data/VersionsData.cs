/*
 * Holds the list found under the versions key of the engine's reply.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EATray.Data
{
    public class VersionsData
    {
        [JsonProperty("versions")]
        public List<VersionData> Versions { get; set; }
    }
}
