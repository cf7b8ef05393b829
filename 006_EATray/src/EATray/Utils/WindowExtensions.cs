/*
 * Places tray windows on the primary work area and finds ancestors in the element tree. Placement
 * uses the window's laid-out size when it has one and its set size otherwise. The ancestor search
 * climbs visual parents first and logical parents second.
 */
using System.Windows;
using System.Windows.Media;

namespace EATray.Utils
{
    public enum ViewLocation
    {
        Center,
        BottomRight
    }

    public static class WindowExtensions
    {
        /// <summary>
        /// Centres the window in the work area, or puts it in its bottom-right corner (above the
        /// taskbar) with the given offset.
        /// </summary>
        public static void SetWindowLocation(this Window window, ViewLocation location, double offset = 0)
        {
            var area = SystemParameters.WorkArea;
            // Before layout ActualWidth is 0, so the set Width is used; an auto-sized window
            // leaves that NaN.
            var width = double.IsNaN(window.ActualWidth) || window.ActualWidth == 0 ? window.Width : window.ActualWidth;
            var height = double.IsNaN(window.ActualHeight) || window.ActualHeight == 0 ? window.Height : window.ActualHeight;
            if (location == ViewLocation.Center)
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                // With a NaN size only the startup location centres the window. Otherwise, for a
                // 1920-wide area starting at 0 and a 400-wide window, Left is (1920 − 400) / 2 =
                // 760.
                if (!double.IsNaN(width) && !double.IsNaN(height))
                {
                    window.Left = area.Left + (area.Width - width) / 2;
                    window.Top = area.Top + (area.Height - height) / 2;
                }
                return;
            }

            // The offset is taken from both edges. With Right 1920, width 400 and offset 10, Left
            // is 1510.
            window.Left = area.Right - width - offset;
            window.Top = area.Bottom - height - offset;
        }

        public static void SetWindowLocation(this Window window, double taskbarOffset)
        {
            window.SetWindowLocation(ViewLocation.BottomRight, taskbarOffset);
        }

        public static T VisualUpwardSearch<T>(this DependencyObject source) where T : DependencyObject
        {
            while (source != null && !(source is T))
            {
                // Elements outside the visual tree fall back to their logical parent. The result
                // is null when no ancestor of type T exists.
                source = VisualTreeHelper.GetParent(source) ?? LogicalTreeHelper.GetParent(source);
            }

            return source as T;
        }
    }
}
