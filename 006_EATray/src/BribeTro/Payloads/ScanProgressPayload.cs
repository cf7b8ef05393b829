/*
 * Describes one scan progress update read from JSON. Its methods answer who started the scan and
 * whether the status is unset, finished or cancelled. The helper methods read only
 * InitiatingUserSID and Status, so they reflect whatever values were last deserialized or
 * assigned. ToString gives a one-line summary in the invariant culture.
 */
using Draberia.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Globalization;

namespace BribeTro.Payloads
{
    [Serializable]
    public class ScanProgressPayload
    {
        [JsonProperty("initiating_user_sid")]
        public string InitiatingUserSID { get; set; }

        /// <summary>
        /// A SID that is null, empty or whitespace only counts as not started by a user.
        /// </summary>
        public bool IsUserInitiated()
        {
            return !string.IsNullOrWhiteSpace(InitiatingUserSID);
        }

        [JsonProperty("initiating_command")]
        public CommandContext InitiatingCommand { get; set; }

        [JsonProperty("product_code")]
        public ProductCodeEnum ProductCode { get; set; }

        /// <summary>
        /// True only for ScanStatus.Unknown. Any other status returns false.
        /// </summary>
        public bool IsStatusUndefined()
        {
            return Status == ScanStatus.Unknown;
        }

        [JsonProperty("scan_status")]
        public ScanStatus Status { get; set; }

        [JsonProperty(PropertyName = "start_time")]
        public string StartTime { get; set; }

        [JsonProperty(PropertyName = "stop_time")]
        public string StopTime { get; set; }

        /// <summary>
        /// Four statuses count as finished: Clean, ThreatDetected, Error and Cancelled. Every other
        /// status returns false, and a cancelled scan is both complete and cancelled.
        /// </summary>
        public bool IsComplete()
        {
            return Status == ScanStatus.Clean
                || Status == ScanStatus.ThreatDetected
                || Status == ScanStatus.Error
                || Status == ScanStatus.Cancelled;
        }

        public bool IsCancelled()
        {
            return Status == ScanStatus.Cancelled;
        }

        [JsonProperty("number_threats_found")]
        public int NumberThreatsFound { get; set; } = 0;

        [JsonProperty("reboot_required")]
        public bool RebootRequired { get; set; } = false;

        [JsonProperty("items_scanned")]
        public uint ItemsScanned { get; set; } = 0;

        [JsonProperty("elapsed")]
        public int Elapsed { get; set; } = 0;

        [JsonProperty("scan_phase")]
        public ScanPhaseEnum Phase { get; set; }

        [JsonProperty("current_scan_object")]
        public string CurrentScanObject { get; set; }

        [JsonProperty("update_for_new_subscriber")]
        public bool UpdateForNewSubscriber { get; set; } = false;

        /// <summary>
        /// Leaves out StartTime, StopTime, Elapsed, ProductCode and InitiatingCommand. Null strings
        /// print as empty text.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "InitiatingUserSID: {0} - ScanStatus: {1} - Phase: {2} - ItemsScanned: {3} - NumberThreatsFound: {4} - RebootRequired: {5} - CurrentScanObject: {6}",
                InitiatingUserSID,
                Status,
                Phase,
                ItemsScanned,
                NumberThreatsFound,
                RebootRequired,
                CurrentScanObject);
        }
    }
}
