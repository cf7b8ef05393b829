/*
 * JSON wrapper for scan settings. Settings starts as a new ScanSettings, so it is non-null unless
 * something overwrites it.
 */
namespace BribeTro
{
    using System;
    using Newtonsoft.Json;

    [Serializable]
    public class ScanCommand
    {
        [JsonProperty(PropertyName = "scan_settings")]
        public ScanSettings Settings { get; set; } = new ScanSettings();
    }
}
