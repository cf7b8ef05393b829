/*
 * Snapshot of one running process for JSON reporting: identity, loaded modules, memory counters,
 * responsiveness, CPU share and owning user.
 */
using Newtonsoft.Json;
using System.Diagnostics;

namespace EAEngine.DataContract
{
    class ProcessInfo
    {
        /// <summary>
        /// Fields without JsonProperty, such as name, version, modules and responding, are
        /// serialized under their own field names.
        /// </summary>
        public string name;
        [JsonProperty(PropertyName = "file_name")]
        public string fileName;
        public string version;
        public ProcessModule[] modules;
        [JsonProperty(PropertyName = "physical_memory")]
        public long physicalMemory;
        [JsonProperty(PropertyName = "virtual_memory")]
        public long virtualMemory;
        [JsonProperty(PropertyName = "peak_virtual_memory")]
        public long peakVirtualMemory;
        public bool responding;
        [JsonProperty(PropertyName = "cpu_percentage")]
        public double cpuPercentage;
        [JsonProperty(PropertyName = "process_id")]
        public int processId;
        [JsonProperty(PropertyName = "user_name")]
        public string userName;
    }
}
