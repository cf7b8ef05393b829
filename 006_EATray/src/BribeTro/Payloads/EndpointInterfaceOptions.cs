/*
 * Reads and writes a set of on/off interface switches as a JSON object with snake_case keys. Each
 * switch gets its default from one constant, so the value is the same whether the object is built
 * in code or read from JSON that lacks the key. In the defaults, the first four switches are on
 * and the last three are off.
 */
using EAInfrastructure.Plugin.Config;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace BribeTro.Payloads
{
    [Serializable]
    public class EndpointInterfaceOptions
    {
        /// <summary>
        /// Each constant feeds both the DefaultValue attribute and the property initializer.
        /// Changing a constant therefore changes the default for new instances and for JSON with
        /// that key missing alike.
        /// </summary>
        private const bool DefaultShowTrayIconValue = true;
        private const bool DefaultAllowRunThreatScanValue = true;
        private const bool DefaultAllowCheckForUpdates = true;
        private const bool DefaultDisplayRTPEvents = true;
        private const bool DefaultShowWindowsContextMenuValue = false;
        private const bool DefaultShowThreatScanShortcutsValue = false;
        private const bool DefaultAllowServiceStopValue = false;

        /// <summary>
        /// Populate makes Json.NET assign the DefaultValue when the key is absent. For example,
        /// reading {} gives ShowTrayIcon true and AllowServiceStop false. Because Ignore is not
        /// set, serializing still writes every key, even one that equals its default.
        /// </summary>
        [JsonProperty(PropertyName = "show_tray_icon", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultShowTrayIconValue)]
        public bool ShowTrayIcon { get; set; } = DefaultShowTrayIconValue;

        [JsonProperty(PropertyName = "allow_run_threat_scan", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultAllowRunThreatScanValue)]
        public bool AllowRunThreatScan { get; set; } = DefaultAllowRunThreatScanValue;

        [JsonProperty(PropertyName = "allow_check_for_updates", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultAllowCheckForUpdates)]
        public bool AllowCheckForUpdates { get; set; } = DefaultAllowCheckForUpdates;

        [JsonProperty(PropertyName = "display_rtp_events", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultDisplayRTPEvents)]
        public bool DisplayRTPEvents { get; set; } = DefaultDisplayRTPEvents;

        [JsonProperty(PropertyName = "show_windows_contextmenu", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultShowWindowsContextMenuValue)]
        public bool ShowWindowsContextMenu { get; set; } = DefaultShowWindowsContextMenuValue;

        [JsonProperty(PropertyName = "show_threat_scan_shortcuts", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultShowThreatScanShortcutsValue)]
        public bool ShowThreatScanShortcuts { get; set; } = DefaultShowThreatScanShortcutsValue;

        [JsonProperty(PropertyName = "allow_service_stop", DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(DefaultAllowServiceStopValue)]
        public bool AllowServiceStop { get; set; } = DefaultAllowServiceStopValue;
    }
}
