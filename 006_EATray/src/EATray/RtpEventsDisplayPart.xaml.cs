/*
 * Renders a real-time protection events notification. Its close button calls Close on the bound
 * RtpEventsNotificationViewModel and ignores the click when the data context is anything else.
 */
using System.Windows;
using System.Windows.Controls;

namespace EATray
{
    /// <summary>
    /// Interaction logic for RtpEventsDisplayPart.xaml
    /// </summary>
    public partial class RtpEventsDisplayPart : UserControl
    {
        public RtpEventsDisplayPart()
        {
            this.InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            var item = this.DataContext as RtpEventsNotificationViewModel;
            if (item != null)
            {
                item.Close();
            }
        }
    }
}
