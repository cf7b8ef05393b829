using EATray.Logging;
using Microsoft.Extensions.Logging;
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
            // A null tray skips the Closed subscription, but the dialog still opens with a null
            // DataContext.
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
                    // On restore from minimized, this forces layout and redraw so the progress
                    // content is repainted.
                    InvalidateMeasure();
                    InvalidateVisual();
                    break;
            }
        }

        private void ScanProgressDialog_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The native handle is created here. The shell property that kept the dialog from
                // being pinned (PreventPinning, set through a library that is not served and has no
                // .NET counterpart) is left out.
                new WindowInteropHelper(this).EnsureHandle();
            }
            catch (Exception ex)
            {
                // Failure is only logged, so the dialog still shows.
                AppLog.Error(log, "ScanProgressDialog_Loaded: ", ex);
            }
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
