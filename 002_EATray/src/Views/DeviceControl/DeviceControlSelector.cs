/*
 * Chooses the toast template from the Data.DeviceControl held in the message's Tag. Any item that
 * is not a DeviceControlMessage, or whose Tag is not a DeviceControl, gets UnknownDataTemplate.
 */
using System.Windows;
using System.Windows.Controls;

namespace EATray.Views.DeviceControl
{
    public class DeviceControlSelector : DataTemplateSelector
    {
        public DataTemplate BlockedDataTemplate { get; set; }
        public DataTemplate ReadOnlyDataTemplate { get; set; }
        public DataTemplate UnknownDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var message = item as DeviceControlMessage;

            if (message == null)
            {
                return UnknownDataTemplate;
            }

            var deviceControl = message.Tag as Data.DeviceControl;

            if (deviceControl == null)
            {
                return UnknownDataTemplate;
            }

            // Read-only is checked first, so a device flagged both read-only and blocked shows the
            // read-only template.
            if (deviceControl.IsReadOnly)
            {
                return ReadOnlyDataTemplate;
            }

            if (deviceControl.IsBlocked)
            {
                return BlockedDataTemplate;
            }

            // A device with neither flag set gets the same fallback as a missing message or tag.
            return UnknownDataTemplate;
        }
    }
}
