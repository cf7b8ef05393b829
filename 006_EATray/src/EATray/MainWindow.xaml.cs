/*
 * Listens for two registered window messages through a window hook. The identifier returned by the
 * shortcut registration triggers the threat-scan callback, and the other closes this window.
 * Identifiers are registered in the constructor, and the hook is attached once the native handle
 * exists.
 */
using EATray.Logging;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Security.Principal;
using System.Windows.Interop;

namespace EATray
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<MainWindow>();

        int regWinMsg = 0;
        uint regShortCutMsg = 0;

        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// Defaults to an empty action, so WndProc can invoke it before any handler is assigned.
        /// </summary>
        public Action actionThreatScanRequested = () => { };
        public MainWindow()
        {
            InitializeComponent();
            int currentSessionId = Process.GetCurrentProcess().SessionId;
            string currentUserWideId = WindowsIdentity.GetCurrent().User.Value;
            // The name includes the session id and the user SID, so each user session registers
            // its own message identifier.
            string regMsg = $"Global\\EventDraberiaMBCoudEAEAUserAgentTriggerKillSwitch{currentSessionId}{currentUserWideId}";
            regWinMsg = RegisterWindowMessage(regMsg);
            AppLog.Debug(log, $"RegisterWindowMessage {regMsg}  {regWinMsg}");
            regShortCutMsg = ShortcutsMngr.Register();            
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            AppLog.Debug(log, "OnSourceInitialized");
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // Hooking has to wait until this point because the HwndSource only exists after the
            // native window is created.
            source.AddHook(WndProc);
            AppLog.Debug(log, "Added Hook");
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == regShortCutMsg)
            {
                AppLog.Info(log, $"WndProc msg({msg}) - 'ThreatScan' : triggered by Shortcut received.");
                actionThreatScanRequested();
            }
            if (msg == regWinMsg)
            {
                AppLog.Debug(log, $"WndProc msg({msg}) - Broadcast windows message received");
                this.Close();
            }

            // Returning zero without setting handled lets every message continue to default
            // processing.
            return IntPtr.Zero;
        }
    }
}
