/*
 * Turns an app-block command result from the engine into a toast. CommandResultsHandler keeps only
 * the app-block event, deserializes its result and fills in default title and body text. It then
 * builds label/text detail rows and hands the data to ToastNotifierAction. Details holds the rows
 * of the most recent block event and is emptied at the start of each one.
 */
using System;
using System.Collections.Generic;
using EATray.Components;
using EATray.Data;
using EATray.Interfaces;
using EATray.Logging;
using BribeTro.Payloads;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace EATray.ViewModels
{
    public class AppBlockViewModel : NotifyPropertyChangedBase
    {
        private static readonly ILogger _log = LoggerFactoryExtensions.CreateLogger<AppBlockViewModel>(AppLog.LoggerFactory);
        private const string AppBlockEvent = "asset.appblock.tray.event";
        private const string DefaultMessageTitle = "Application Blocked";
        private const string DefaultMessageBody = "The application you are attempting to access contains security risks and has been blocked by your organization. If you think this application may have been blocked unintentionally, please contact your account administrator.";
        /// <summary>
        /// Set by the owner to display the toast. If it is null, the details are still rebuilt but
        /// nothing is shown. It is invoked with null options.
        /// </summary>
        public Action<INotificationAware, TrayNotificationOptionsExtended> ToastNotifierAction { get; set; }

        private List<ItemData> _details = new List<ItemData>();

        /// <summary>
        /// Detection details
        /// </summary>
        public List<ItemData> Details
        {
            get => _details;
            set
            {
                _details = value;
                FirePropertyChanged("Details");
            }
        }

        /// <summary>
        /// A null payload or a missing command name ends quietly. Every exception is logged as an
        /// error and swallowed.
        /// </summary>
        public void CommandResultsHandler(CommandResultsPayload payload)
        {
            try
            {
                if (payload == null || payload.Command?.Command == null)
                    return;

                if (payload.Command.Command == AppBlockEvent)
                {
                    // Details is cleared and refilled in place, so the setter's change
                    // notification is not raised for these edits.
                    Details.Clear();

                    var appBlockData = JsonConvert.DeserializeObject<AppBlockData>(payload.Result);
                    if (appBlockData != null)
                    {
                        appBlockData.Parent = this;
                        // A blank or whitespace-only title or body from the engine falls back to
                        // the default texts above.
                        appBlockData.Header = string.IsNullOrWhiteSpace(appBlockData.MessageTitle) ? DefaultMessageTitle : appBlockData.MessageTitle;
                        appBlockData.Message = string.IsNullOrWhiteSpace(appBlockData.MessageBody)  ? DefaultMessageBody  : appBlockData.MessageBody;

                        // Only non-blank fields become rows, giving zero to three rows in the
                        // order Application, Vendor, Path.
                        if (!string.IsNullOrWhiteSpace(appBlockData.ApplicationName))
                            Details.Add(new ItemData { Label = "Application:", Text = appBlockData.ApplicationName });

                        if (!string.IsNullOrWhiteSpace(appBlockData.VendorName))
                            Details.Add(new ItemData { Label = "Vendor:", Text = appBlockData.VendorName });

                        if (!string.IsNullOrWhiteSpace(appBlockData.FilePath))
                            Details.Add(new ItemData { Label = "Path:", Text = appBlockData.FilePath });

                        ToastNotifierAction?.Invoke(appBlockData, null);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Error(_log, $"CommandResults: {ex}");
            }
        }
    }
}
