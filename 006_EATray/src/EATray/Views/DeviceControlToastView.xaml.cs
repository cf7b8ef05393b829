/*
 * Toast view for a device control event. Its close button runs the CloseAction of the bound
 * DeviceControl data and skips it when the action is null or the context is another type.
 */
using System.Windows;
using System.Windows.Controls;
using EATray.Data;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for DeviceControlToastView.xaml
    /// </summary>
    public partial class DeviceControlToastView : UserControl
    {
        public DeviceControlToastView()
        {
            InitializeComponent();
        }

        void OnClose(object sender, RoutedEventArgs e)
        {
            if (DataContext is DeviceControl deviceControl)
            {
                deviceControl.CloseAction?.Invoke();
            }
        }
    }
}
