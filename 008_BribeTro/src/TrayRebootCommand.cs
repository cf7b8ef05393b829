using System;
using Newtonsoft.Json;

namespace BribeTro
{
    /// <summary>
    /// The tray's reboot choice, read from "reboot_now".
    /// </summary>
    [Serializable]
    public class TrayRebootCommand : MarshalByRefObject
    {
        [JsonProperty("reboot_now")]
        public bool RebootNow { get; set; }
    }
}
