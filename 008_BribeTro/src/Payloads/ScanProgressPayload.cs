/*
 * Snapshot of one scan's progress that is passed to FireScanProgressUpdate: who or what started
 * it, its status and phase, counts and timings. Helper methods answer the questions a listener
 * asks about the status: whether a user started the scan, and whether the status is unset,
 * finished or cancelled.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;

namespace BribeTro.Payloads
{
    [Serializable]
    public class ScanProgressPayload
    {
        [JsonProperty("initiating_user_sid")]
        public string InitiatingUserSID { get; set; }

        /// <summary>
        /// A scan counts as user-initiated only when a SID is present; null, empty or
        /// whitespace-only values mean it was not.
        /// </summary>
        public bool IsUserInitiated()
        {
            return !string.IsNullOrWhiteSpace(InitiatingUserSID);
        }

        [JsonProperty("initiating_command")]
        public CommandContext InitiatingCommand { get; set; }

        [JsonProperty("product_code")]
        public ProductCodeEnum ProductCode { get; set; }

        public bool IsStatusUndefined()
        {
            return Status == ScanStatus.Unknown;
        }

        [JsonProperty("scan_status")]
        public ScanStatus Status { get; set; }

        /// <summary>
        /// Start and stop times are plain strings, and no format is checked here.
        /// </summary>
        [JsonProperty(PropertyName = "start_time")]
        public string StartTime { get; set; }

        [JsonProperty(PropertyName = "stop_time")]
        public string StopTime { get; set; }

        public bool IsComplete()
        {
            // Four statuses count as finished: Clean, ThreatDetected, Error and Cancelled; any
            // other status, including Unknown, is reported as not complete.
            return (Status == ScanStatus.Clean || Status == ScanStatus.ThreatDetected || Status == ScanStatus.Error || Status == ScanStatus.Cancelled);
        }

        public bool IsCancelled()
        {
            return Status == ScanStatus.Cancelled;
        }

        [JsonProperty("number_threats_found")]
        public int NumberThreatsFound { get; set; }

        [JsonProperty("reboot_required")]
        public bool RebootRequired { get; set; }

        [JsonProperty("items_scanned")]
        public uint ItemsScanned { get; set; }

        [JsonProperty("elapsed")]
        public int Elapsed { get; set; }

        [JsonProperty("scan_phase")]
        public ScanPhaseEnum Phase { get; set; }

        [JsonProperty("current_scan_object")]
        public string CurrentScanObject { get; set; }

        [JsonProperty("update_for_new_subscriber")]
        public bool UpdateForNewSubscriber { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "InitiatingUserSID: {0} - ScanStatus: {1} - Phase: {2} - ItemsScanned: {3} - NumberThreatsFound: {4} - RebootRequired: {5} - CurrentScanObject: {6}",
                                                  InitiatingUserSID, Status, Phase, ItemsScanned, NumberThreatsFound, RebootRequired, CurrentScanObject);
        }
    }
}
