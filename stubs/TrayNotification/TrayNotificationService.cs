// Stand-in for the maker's tray notification library (SolsaRix.UI.TrayNotification), which is not
// in the repo nor served: the members the tray calls. A toast is a borderless, topmost window
// without a taskbar button, holding the tray's control in a Canvas at the bottom right of the work
// area, closed after a while when the options say so.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolsaRix.UI.TrayNotification
{
    public class TrayNotificationOptions
    {
        public bool AutoDismiss { get; set; } = true;

        public int AutoDismissSeconds { get; set; } = 10;
    }

    public interface ITrayNotificationService
    {
        void ShowNotification(UserControl content);

        void CloseCurrentNotification(string reason, string source);
    }

    public class TrayNotificationService : ITrayNotificationService
    {
        private const double ScreenEdgeOffset = 10;
        private readonly TrayNotificationOptions _options;
        private Window _window;
        private DispatcherTimer _dismissTimer;

        public TrayNotificationService(TrayNotificationOptions options)
        {
            _options = options ?? new TrayNotificationOptions();
        }

        public void ShowNotification(UserControl content)
        {
            CloseCurrentNotification(string.Empty, string.Empty);

            var canvas = new Canvas();
            canvas.Children.Add(content);
            _window = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight,
                Content = canvas
            };
            _window.ContentRendered += (s, e) => PlaceBottomRight((Window)s);
            _window.Closed += (s, e) => StopTimer();
            _window.Show();

            if (_options.AutoDismiss)
            {
                _dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, _options.AutoDismissSeconds)) };
                _dismissTimer.Tick += (s, e) => CloseCurrentNotification("timeout", nameof(TrayNotificationService));
                _dismissTimer.Start();
            }
        }

        public void CloseCurrentNotification(string reason, string source)
        {
            StopTimer();
            var window = _window;
            _window = null;
            window?.Close();
        }

        private void StopTimer()
        {
            _dismissTimer?.Stop();
            _dismissTimer = null;
        }

        private static void PlaceBottomRight(Window window)
        {
            var area = SystemParameters.WorkArea;
            window.Left = area.Right - window.ActualWidth - ScreenEdgeOffset;
            window.Top = area.Bottom - window.ActualHeight - ScreenEdgeOffset;
        }
    }
}
