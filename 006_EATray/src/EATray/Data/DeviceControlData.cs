using Newtonsoft.Json;

namespace EATray.Data
{
    /// <summary>
    /// A device-control event: the volume and what was done to it.
    /// </summary>
    public class DeviceControlData
    {
        [JsonProperty("volume_block_status")]
        public string VolumeBlockStatus { get; set; }

        [JsonProperty("device_name")]
        public string DeviceName { get; set; }

        [JsonProperty("volume_name")]
        public string VolumeName { get; set; }
    }
}
