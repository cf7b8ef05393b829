/*
 * Extension methods on a toast Notifier that build a reboot-prompt or an RTP-events notification
 * view model and hand it to Notify for display.
 */
using System;
using BribeTro;
using ToastNotifications;
using ToastNotifications.Core;

namespace EATray
{
    public static class CustomCommandExtensions
    {
        public static void ShowRebootDialog(this Notifier notifier, RebootPostponeCommand rebootPostponeCommand, Action<RebootNotificationViewModel> postponeAction, Action<RebootNotificationViewModel> restartAction)
        {
            // The view model is built inside a lambda passed to Notify, not here; both callbacks
            // go through unchanged.
            notifier.Notify<RebootNotificationViewModel>(() => new RebootNotificationViewModel(
                rebootPostponeCommand, postponeAction, restartAction));
        }

        public static void ShowRtpEventsNotification(this Notifier notifier, string jsonData)
        {
            // The JSON text is passed as is to the view model constructor.
            notifier.Notify<RtpEventsNotificationViewModel>(() =>
                new RtpEventsNotificationViewModel(jsonData));
        }
    }
}
