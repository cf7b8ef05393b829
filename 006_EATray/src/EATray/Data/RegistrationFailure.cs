/*
 * Builds the registration-failure toast from a RegistrationDetails payload and holds the hooks
 * App.ShowNotification sets.
 */
using EATray.Components;
using EATray.Interfaces;
using System;

namespace EATray.Data
{
    /// <summary>
    /// The registration-failure toast.
    /// </summary>
    public class RegistrationFailure : INotificationAware
    {
        public string Header { get; set; }

        public string Message { get; set; }

        public Action CloseAction { get; set; }

        public Func<bool> IsVisibleFunc { get; set; }

        public TrayNotificationOptionsExtended TrayNotificationOptionsExtended { get; set; } = new TrayNotificationOptionsExtended();

        public static RegistrationFailure ConvertFromRegistrationDetails(RegistrationDetails details)
        {
            // Each text comes from the payload unless that text is null, empty or whitespace, or
            // the payload itself is null; in that case the header falls back to "Registration
            // failed" and the message to the TOOLTIP_TD_UNREGISTERED resource.
            return new RegistrationFailure
            {
                Header = string.IsNullOrWhiteSpace(details?.NotificationHeader) ? "Registration failed" : details.NotificationHeader,
                Message = string.IsNullOrWhiteSpace(details?.NotificationMessage) ? Properties.Resources.TOOLTIP_TD_UNREGISTERED : details.NotificationMessage
            };
        }
    }
}
