/*
 * Toast view whose close handler calls the CloseAction of a RegistrationFailure DataContext. With
 * any other DataContext, none, or no action, the click does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for RegistrationFailureToastView.xaml
    /// </summary>
    public partial class RegistrationFailureToastView : UserControl
    {
        public RegistrationFailureToastView()
        {
            InitializeComponent();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            var failure = DataContext as Data.RegistrationFailure;
            failure?.CloseAction?.Invoke();
        }
    }
}
