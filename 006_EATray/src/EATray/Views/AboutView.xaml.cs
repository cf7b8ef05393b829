/*
 * Shows the about window; the view model is assigned before InitializeComponent, so bindings see
 * it from the start.
 */
using EATray.ViewModels;
using System.Windows;

namespace EATray.Views
{
    public partial class AboutView : Window
    {
        public AboutView(AboutViewModel vm)
        {
            DataContext = vm;
            InitializeComponent();
        }

        private void CloseButtonClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
