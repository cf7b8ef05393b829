/*
 * Manages the threat-scan shortcuts and the cross-process scan request. Create and Destroy add or
 * remove the .lnk files in the desktop and Start menu folders. Register and
 * SendNotifyThreatScanRequest agree on a window message id through the shared message name, so the
 * running tray and a newly started copy use the same id.
 */
using EATray.Logging;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace EATray
{
    /// <summary>
    /// The "SolsaRix Threat Scan" shortcuts (desktop and Start menu), which start the tray with
    /// -shortcut threatscan, and the window message by which such a start asks the running tray
    /// to scan.
    /// </summary>
    public static class ShortcutsMngr
    {
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger(nameof(ShortcutsMngr));
        private const string LinkName = "SolsaRix Threat Scan.lnk";
        private const string StartMenuFolder = "SolsaRix";
        private const string ShortcutArguments = "-shortcut threatscan";
        private const string ThreatScanMessageName = "EventDraberiaEATrayShortcutThreatScanRequest";
        /// <summary>
        /// Posting to this handle delivers the message to every top-level window, and the running
        /// tray picks it out by its registered id.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private static string DesktopLink => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), LinkName);

        private static string StartMenuDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), StartMenuFolder);

        private static string StartMenuLink => Path.Combine(StartMenuDirectory, LinkName);

        /// <summary>
        /// Every process that registers the same name gets the same id. The result is 0 when
        /// registration fails.
        /// </summary>
        public static uint Register()
        {
            return RegisterWindowMessage(ThreatScanMessageName);
        }

        /// <summary>
        /// Broadcasts the scan request to the tray already running; false if it could not be
        /// posted.
        /// </summary>
        public static bool SendNotifyThreatScanRequest()
        {
            var msg = Register();
            // An id of 0 returns false without posting anything.
            return msg != 0 && PostMessage(HWND_BROADCAST, msg, IntPtr.Zero, IntPtr.Zero);
        }

        public static void CreateDesktopLink() => CreateLink(DesktopLink);

        public static void CreateStartMenuLink()
        {
            // This creates the folder first, or does nothing if it already exists, so the shortcut
            // can be saved into it.
            Directory.CreateDirectory(StartMenuDirectory);
            CreateLink(StartMenuLink);
        }

        public static void DestroyDesktopLink() => DeleteLink(DesktopLink);

        public static void DestroyStartMenuLink()
        {
            DeleteLink(StartMenuLink);
            // The folder is removed only once it is empty, so anything else placed there stays.
            if (Directory.Exists(StartMenuDirectory) && Directory.GetFileSystemEntries(StartMenuDirectory).Length == 0)
            {
                Directory.Delete(StartMenuDirectory);
            }
        }

        private static void CreateLink(string linkPath)
        {
            // An existing link is left untouched, even if its target or arguments differ.
            if (File.Exists(linkPath))
            {
                return;
            }

            var exe = Process.GetCurrentProcess().MainModule.FileName;
            // The shortcut is written through the WScript.Shell COM object with late binding, so a
            // missing member fails only at run time.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(linkPath);
            link.TargetPath = exe;
            link.Arguments = ShortcutArguments;
            link.WorkingDirectory = Path.GetDirectoryName(exe);
            // ",0" selects the first icon inside the executable.
            link.IconLocation = exe + ",0";
            link.Save();
            AppLog.Info(log, $"Created shortcut {linkPath}");
        }

        private static void DeleteLink(string linkPath)
        {
            // A missing link is not an error; nothing is deleted or logged.
            if (File.Exists(linkPath))
            {
                File.Delete(linkPath);
                AppLog.Info(log, $"Deleted shortcut {linkPath}");
            }
        }
    }
}
