/*
 * Wraps a toast message whose visual part is a DeviceControlView and copies the options' Tag onto
 * the message, so DeviceControlSelector can read the device state from it.
 */
using System.Windows.Controls;
using ToastNotifications.Core;
using ToastNotifications.Messages.Core;

namespace EATray.Views.DeviceControl
{
    public class DeviceControlMessage : MessageBase<DeviceControlView>
    {
        public object Tag { get; set; }

        public DeviceControlMessage(string message, MessageOptions options) : base(message, options)
        {
        }

        protected override DeviceControlView CreateDisplayPart()
        {
            return new DeviceControlView(this);
        }

        protected override void UpdateDisplayOptions(DeviceControlView displayPart, MessageOptions options)
        {
            // The display part is left untouched; only the Tag is kept, and the template selector
            // depends on it.
            Tag = options.Tag;
        }
    }
}
