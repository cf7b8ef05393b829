/*
 * Turns command results for the app-block tray event into a toast notification. The JSON result is
 * deserialized into AppBlockData, and a header and message are filled in, using fixed defaults
 * where the payload leaves them blank. A toast is then shown that carries the data object as its
 * tag. Results for other commands are ignored, and any exception is logged instead of being thrown
 * to the caller.
 */
using System;
using System.Linq;
using System.Windows;
using EATray.Data;
using EATray.Views.ToastMessages;
using log4net;
using BribeTro.Constants;
using BribeTro.Payloads;
using Newtonsoft.Json;
using ToastNotifications.Core;

namespace EATray.ViewModels
{
    public class AppBlockViewModel : NotifyPropertyChangedBase
    {
        private const string AppBlockEvent = "asset.appblock.tray.event";

        private const string DefaultMessageTitle = "Application Blocked";
        private const string DefaultMessageBody = "The application you are attempting to access contains security risks and has been blocked by your organization. If you think this application may have been blocked unintentionally, please contact your account administrator.";

        private static readonly ILog _log = LogManager.GetLogger("AppBlockViewModel");

        #region Methods
        public void CommandResultsHandler(CommandResultsPayload payload)
        {
            try
            {
                // A missing payload or command name ends the call quietly rather than reaching the
                // switch.
                if (payload == null || payload.Command?.Command == null)
                    return;

                AppBlockData data;

                switch (payload.Command.Command)
                {
                    case AppBlockEvent:

                        // A null deserialization result, such as from a JSON "null" result, skips
                        // the toast entirely.
                        data = JsonConvert.DeserializeObject<AppBlockData>(payload.Result);

                        if (data != null)
                        {
                            // A blank or whitespace-only title falls back to "Application
                            // Blocked".
                            data.Header = string.IsNullOrWhiteSpace(data.MessageTitle) ? DefaultMessageTitle : data.MessageTitle;

                            var sb = new System.Text.StringBuilder();
                            // The body is followed by an extra blank line, which separates it from
                            // the detail lines below.
                            sb.AppendLine(string.IsNullOrWhiteSpace(data.MessageBody) ? DefaultMessageBody : data.MessageBody)
                              .AppendLine();

                            // The application and vendor lines are added only when they have text,
                            // but the path line is always appended, even if empty.
                            if (!string.IsNullOrWhiteSpace(data.ApplicationName))
                                sb.AppendLine($"Application: {data.ApplicationName}");

                            if (!string.IsNullOrWhiteSpace(data.VendorName))
                                sb.AppendLine($"Vendor: {data.VendorName}");

                            sb.Append($"Path: {data.FilePath}");

                            string message = sb.ToString();

                            data.Message = message;

                            // The data object is passed as the tag so the toast view can reach the
                            // full block details, not just the text.
                            var toastThis = new ToastMessageBase(data.Message, new MessageOptions { Tag = data });
                            var notifier = this.CreateNotifier(7, 1, 2, 5);
                            notifier.ShowToastMessage(toastThis);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                _log.Error($"CommandResults: {ex}");
            }
        }

        #endregion Methods
    }
}
