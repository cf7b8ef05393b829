/*
 * Holds a blocked application's details as Json.NET reads them (name, vendor, path, title, body),
 * plus toast-side state the serializer skips: the owning AppBlockViewModel, the header and message
 * shown, and the close, visibility and display hooks that App.ShowNotification fills in.
 */
using EATray.Components;
using EATray.Interfaces;
using EATray.ViewModels;
using Newtonsoft.Json;
using System;

namespace EATray.Data
{
    /// <summary>
    /// An application blocked by policy (result of asset.appblock.tray.event), shown as a toast.
    /// </summary>
    public class AppBlockData : INotificationAware
    {
        [JsonProperty("application_name")]
        public string ApplicationName { get; set; }

        [JsonProperty("vendor_name")]
        public string VendorName { get; set; }

        [JsonProperty("file_path")]
        public string FilePath { get; set; }

        [JsonProperty("message_title")]
        public string MessageTitle { get; set; }

        [JsonProperty("message_body")]
        public string MessageBody { get; set; }

        [JsonIgnore]
        public AppBlockViewModel Parent { get; set; }

        [JsonIgnore]
        public string Header { get; set; }

        [JsonIgnore]
        public string Message { get; set; }

        [JsonIgnore]
        public Action CloseAction { get; set; }

        [JsonIgnore]
        public Func<bool> IsVisibleFunc { get; set; }

        /// <summary>
        /// Each instance starts with its own default options, so changing one toast's size or
        /// offset leaves the others as they are.
        /// </summary>
        [JsonIgnore]
        public TrayNotificationOptionsExtended TrayNotificationOptionsExtended { get; set; } = new TrayNotificationOptionsExtended();
    }
}
