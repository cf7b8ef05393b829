/*
 * Holds a single flag, JSON show_tray_icon, for whether the tray icon is shown.
 */
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    public class ShowTrayIconPayload
    {
        [JsonProperty("show_tray_icon")]
        public bool ShowTrayIcon { get; set; }
    }
}
