/*
 * Carries the tray and endpoint interface switches, each bool mapped to a snake_case JSON name.
 * Every property has a declared default: tray icon, threat scan, update checks and RTP events
 * default on, while context menu, scan shortcuts and service stop default off.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    [Serializable]
    public class EndpointInterfaceOptions
    {
        /// <summary>
        /// Each constant feeds the DefaultValue attribute and, for the true defaults, the property
        /// initializer as well, so editing the value here keeps defaults the same for JSON input
        /// and for objects built with new.
        /// </summary>
        private const bool DefaultShowTrayIconValue = true;
        private const bool DefaultAllowRunThreatScanValue = true;
        private const bool DefaultAllowCheckForUpdates = true;
        private const bool DefaultDisplayRTPEvents = true;
        private const bool DefaultShowWindowsContextMenuValue = false;
        private const bool DefaultShowThreatScanShortcutsValue = false;
        private const bool DefaultAllowServiceStopValue = false;

        /// <summary>
        /// With Populate, a property missing from the JSON takes its DefaultValue, and values are
        /// still written out when serializing; for example, deserializing {} gives ShowTrayIcon
        /// true and AllowServiceStop false.
        /// </summary>
        [DefaultValue(DefaultShowTrayIconValue)]
        [JsonProperty(PropertyName = "show_tray_icon", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool ShowTrayIcon { get; set; } = DefaultShowTrayIconValue;

        [DefaultValue(DefaultAllowRunThreatScanValue)]
        [JsonProperty(PropertyName = "allow_run_threat_scan", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool AllowRunThreatScan { get; set; } = DefaultAllowRunThreatScanValue;

        [DefaultValue(DefaultAllowCheckForUpdates)]
        [JsonProperty(PropertyName = "allow_check_for_updates", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool AllowCheckForUpdates { get; set; } = DefaultAllowCheckForUpdates;

        [DefaultValue(DefaultDisplayRTPEvents)]
        [JsonProperty(PropertyName = "display_rtp_events", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool DisplayRTPEvents { get; set; } = DefaultDisplayRTPEvents;

        /// <summary>
        /// No initializer is needed here because a bool field already starts as false, which
        /// matches the DefaultValue.
        /// </summary>
        [DefaultValue(DefaultShowWindowsContextMenuValue)]
        [JsonProperty(PropertyName = "show_windows_contextmenu", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool ShowWindowsContextMenu { get; set; }

        [DefaultValue(DefaultShowThreatScanShortcutsValue)]
        [JsonProperty(PropertyName = "show_threat_scan_shortcuts", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool ShowThreatScanShortcuts { get; set; }

        [DefaultValue(DefaultAllowServiceStopValue)]
        [JsonProperty(PropertyName = "allow_service_stop", DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool AllowServiceStop { get; set; }
    }
}
