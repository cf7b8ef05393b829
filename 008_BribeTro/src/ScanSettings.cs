/*
 * Scan options read from JSON. Each Boolean? stays null when its key is missing, so code can tell
 * "not specified" apart from false.
 */
namespace BribeTro
{
    using System;
    using System.ComponentModel;
    using Newtonsoft.Json;

    [Serializable]
    public class ScanSettings
    {
        public enum ScanType
        {
            ThreatScan,

            HyperScan,

            CustomScan
        } ;

        /// <summary>
        /// DefaultValue does not set the property. Type starts as ThreatScan because that is the
        /// enum's zero value, and the attribute matters only to Json.NET default-value handling.
        /// The converter writes the member name, such as "HyperScan".
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        [DefaultValue(ScanType.ThreatScan)]
        public ScanType Type { get; set; }

        [JsonProperty(PropertyName = "remove")]
        public Boolean? Remove { get; set; }

        [JsonProperty(PropertyName="scan_path_from_list_file")]
        public Boolean? ScanPathFromListFile { get; set; }
        
        [JsonProperty(PropertyName = "scan_path")]
        public string ScanPath { get; set; }          // list of paths

        [JsonProperty(PropertyName = "no_archive")]
        public Boolean? NoArchive { get; set; }       // similar to no compression on Nebula/DC

        [JsonProperty(PropertyName = "ark")]
        public Boolean? Ark { get; set; }

        [JsonProperty(PropertyName = "scan_memory")]
        public Boolean? ScanMemory { get; set; }

        [JsonProperty(PropertyName = "scan_registry")]
        public Boolean? ScanRegistry { get; set; }

        [JsonProperty(PropertyName = "scan_startup")]
        public Boolean? ScanStartup { get; set; }

        [JsonProperty(PropertyName = "scan_file_system")]
        public Boolean? ScanFileSystem { get; set; }

        [JsonProperty(PropertyName = "fixed_drive")]
        public Boolean? ScanFixedDrives { get; set; }      // arguments documentation says this should be string? but it is set as boolean in Nebula UI
    }
}
