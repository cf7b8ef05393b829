/*
 * Shows a yes/no confirmation bound to a product view model and reports the choice through
 * DialogResult, which also closes the dialog when it was opened with ShowDialog.
 */
using EATray.Utils;
using System.Windows;
using System.Windows.Controls;

namespace EATray
{
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog(ProductViewModel productViewModel)
        {
            this.InitializeComponent();
            this.DataContext = productViewModel;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ButtonYes_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
