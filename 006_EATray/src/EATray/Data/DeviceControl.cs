/*
 * Turns a DeviceControlData event into a toast's texts: the status is normalised and matched to
 * blocked or read-only, and the device gets a name to show.
 */
using EATray.Components;
using EATray.Interfaces;
using System;

namespace EATray.Data
{
    /// <summary>
    /// The device-control toast: blocked or read-only; any other status is unknown and not shown.
    /// </summary>
    public class DeviceControl : INotificationAware
    {
        public string Header { get; set; }

        public string Message { get; set; }

        public string DeviceName { get; set; }

        public bool IsBlocked { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsUnknown => !IsBlocked && !IsReadOnly;

        public Action CloseAction { get; set; }

        public Func<bool> IsVisibleFunc { get; set; }

        public TrayNotificationOptionsExtended TrayNotificationOptionsExtended { get; set; } = new TrayNotificationOptionsExtended();

        public static DeviceControl ConvertFrom(DeviceControlData data)
        {
            // Underscores are dropped and case is lowered, so "READ_ONLY" and "ReadOnly" both
            // become "readonly" and "Block" becomes "block"; a null event or status gives an empty
            // string, which matches neither.
            var status = (data?.VolumeBlockStatus ?? string.Empty).Replace("_", string.Empty).ToLowerInvariant();
            // A null, empty or whitespace device name falls back to the volume name; with a null
            // event both are null.
            var result = new DeviceControl
            {
                DeviceName = string.IsNullOrWhiteSpace(data?.DeviceName) ? data?.VolumeName : data.DeviceName,
                IsBlocked = status == "blocked" || status == "block",
                IsReadOnly = status == "readonly"
            };
            result.Header = result.IsBlocked ? "Device blocked" : "Device is read-only";
            result.Message = result.IsBlocked
                ? "Access to this device has been blocked by your organization."
                : "This device can be read but not written to, as set by your organization.";
            return result;
        }
    }
}
