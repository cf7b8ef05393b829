/*
 * Serializable record of a cancelled command, with a flag showing whether the controller itself
 * cancelled the scan, mapped to snake_case JSON names.
 */
using System;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    [Serializable]
    public class CancelledCommandPayload
    {
        [JsonProperty("command")]
        public CommandContext Command { get; set; }

        [JsonProperty("scan_cancelled_by_controller")]
        public bool ScanCancelledByController { get; set; }
    }
}
