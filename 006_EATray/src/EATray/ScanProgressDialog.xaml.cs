/*
 * Shows scan progress bound to the tray view model and notifies that model when the window closes.
 * On load it sets a shell property on the window handle. When the window returns to normal state,
 * it forces a re-measure and a redraw.
 */
using EATray.Logging;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System;
using System.Windows;
using System.Windows.Interop;

namespace EATray
{
    public partial class ScanProgressDialog : Window
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<ScanProgressDialog>();

        public ScanProgressDialog(TrayViewModel tray)
        {
            this.InitializeComponent();
            this.DataContext = tray;
            // A null tray still serves as the data context, but no close notification is wired.
            if (tray != null)
                this.Closed += tray.OnClosed;
            this.Loaded += ScanProgressDialog_Loaded;
            this.StateChanged += ScanProgressDialog_StateChanged;
        }

        private void ScanProgressDialog_StateChanged(object? sender, EventArgs e)
        {
            switch (this.WindowState)
            {
                case WindowState.Normal:
                    InvalidateMeasure();
                    InvalidateVisual();
                    break;
            }
        }

        private void ScanProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The shell property is stored on the native handle, so the handle must exist
                // before it is set.
                new WindowInteropHelper(this).EnsureHandle();
                PropertyKey pk = new(new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), 9);
                WindowProperties.SetWindowProperty(this, pk, "1");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the dialog stays open and usable.
                AppLog.Error(log, "ScanProgressDialog_Loaded: ", ex);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
