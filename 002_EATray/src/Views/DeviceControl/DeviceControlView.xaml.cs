/*
 * Builds the toast's XAML content and binds it to its message; the close button closes the
 * notification.
 */
using System.Windows;
using ToastNotifications.Core;

namespace EATray.Views.DeviceControl
{
    public partial class DeviceControlView : NotificationDisplayPart
    {
        public DeviceControlView(DeviceControlMessage message)
        {
            InitializeComponent();

            Bind(message);
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // When no notification is attached, the close click does nothing.
            Notification?.Close();
        }
    }
}
