/*
 * Renders a reboot notification. Its close button calls Close on the bound
 * RebootNotificationViewModel and does nothing when the data context is null or of another type.
 */
using System.Windows;
using System.Windows.Controls;

namespace EATray
{
    /// <summary>
    /// Interaction logic for RebootDisplayPart.xaml
    /// </summary>
    public partial class RebootDisplayPart : UserControl
    {
        public RebootDisplayPart()
        {
            this.InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            var rebootNotification = this.DataContext as RebootNotificationViewModel;
            if (rebootNotification != null)
            {
                rebootNotification.Close();
            }
        }
    }
}
