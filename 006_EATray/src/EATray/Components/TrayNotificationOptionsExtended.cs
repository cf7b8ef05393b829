using SolsaRix.UI.TrayNotification;
using System.Windows;

namespace EATray.Components
{
    /// <summary>
    /// How App.ShowNotification shows a toast, beyond auto-dismiss: size, distance from the
    /// taskbar and whether it can be dragged.
    /// </summary>
    public class TrayNotificationOptionsExtended : TrayNotificationOptions
    {
        public SizeToContent SizeToContent { get; set; } = SizeToContent.WidthAndHeight;

        public double Width { get; set; } = 380;

        public double Height { get; set; } = 160;

        public double WindowTaskbarOffset { get; set; } = 10;

        public bool IsNotificationMovable { get; set; }
    }
}
