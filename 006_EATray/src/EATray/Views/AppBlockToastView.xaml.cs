/*
 * Toast view for a blocked application. Its close button invokes the CloseAction of the bound
 * AppBlockData and skips it when the action is null or the context differs.
 */
using EATray.Data;
using System.Windows;
using System.Windows.Controls;

namespace EATray.Views
{
    /// <summary>
    /// Interaction logic for AppBlockToastView.xaml
    /// </summary>
    public partial class AppBlockToastView : UserControl
    {
        public AppBlockToastView()
        {
            InitializeComponent();
        }

        void OnClose(object sender, RoutedEventArgs e)
        {
            if (DataContext is AppBlockData appBlockData)
            {
                appBlockData.CloseAction?.Invoke();
            }
        }
    }
}
