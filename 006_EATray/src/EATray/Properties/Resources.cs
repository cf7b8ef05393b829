/*
 * Supplies the tray's fixed English texts and its icons. Every text is a getter that returns a
 * literal. Every icon property returns one shared Icon, loaded once from an embedded resource and
 * cached.
 */
using System.Drawing;

namespace EATray.Properties
{
    /// <summary>
    /// The tray's texts and icons. The icons are blank placeholders (Blank.ico, embedded) until
    /// the product art is added.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// These are expression-bodied getters, not stored values, so each read returns the same
        /// literal with no culture or resource lookup. Renaming a property breaks every caller that
        /// binds to it by name, including misspelt ones such as TOOTIP_SOLSARIX.
        /// </summary>
        public static string COLLECT_DIAG => "Collect diagnostics";
        public static string DEFAULT_REBOOT_POSTPONE_MESSAGE => "Your administrator requires this computer to restart to finish applying changes.";
        public static string EVENT_TYPE_BLOCKED_DRIVER => "Vulnerable driver blocked";
        public static string EVENT_TYPE_BLOCKED_EXPLOIT => "Exploit blocked";
        public static string EVENT_TYPE_BLOCKED_MALWARE => "Malware blocked";
        public static string EVENT_TYPE_BLOCKED_POTENTIAL_THREAT => "Potential threat blocked";
        public static string EVENT_TYPE_BLOCKED_WEBSITE => "Website blocked";
        public static string EVENT_TYPE_QUARANTINED_MALWARE => "Malware quarantined";
        public static string EVENT_TYPE_QUARANTINED_POTENTIAL_THREAT => "Potential threat quarantined";
        public static string EVENT_TYPE_QUARANTINED_RANSOMWARE => "Ransomware quarantined";
        public static string EVENT_TYPE_STOPPED_RANSOMWARE => "Ransomware stopped";
        public static string LABEL_AFFECTED_APPLICATION => "Affected application:";
        public static string LABEL_DOMAIN => "Domain:";
        public static string LABEL_FILENAME => "File name:";
        public static string LABEL_IP_ADDRESS => "IP address:";
        public static string LABEL_MALWARE_NAME => "Name:";
        public static string LABEL_PATH => "Path:";
        public static string LABEL_PORT => "Port:";
        public static string LABEL_PROTECTION_LAYER => "Protection layer:";
        public static string LABEL_PROTECTION_TECHNIQUE => "Protection technique:";
        public static string LABEL_STOP_EA_SERVICE => "Stop Endpoint Agent service";
        public static string LABEL_THREATNAME => "Threat name:";
        public static string LABEL_TYPE => "Type:";
        public static string MENU_ITEM_START_THREAT_SCAN => "Run threat scan";
        public static string MESSAGE_ADMIN_NOTIFIED => "Your administrator has been notified.";
        public static string MESSAGE_ERROR => "The scan could not be completed. Please try again later.";
        public static string MESSAGE_REBOOT_REQUIRED => "A restart is required to finish removing the threats found.";
        public static string PRODUCT_ENDPOINT_PROTECTION => "Endpoint Protection";
        public static string PRODUCT_INCIDENT_RESPONSE => "Incident Response";
        public static string PROMPT_CANCEL_SCAN => "Are you sure you want to cancel the threat scan?";
        public static string REMINDME_INTERVAL_POSTFIX => "minutes";
        public static string SCAN_CLEAN => "No threats found";
        public static string SCAN_COMPLETE => "Scan complete";
        public static string SCAN_ERROR => "Scan error";
        public static string SCAN_HEURISTICS_ANALYSIS => "Heuristics analysis";
        public static string SCAN_IN_PROGRESS => "Scan in progress";
        public static string SCAN_NEVER_BEEN_RUN => "Never scanned";
        public static string SCAN_PENDING => "Scan starting";
        public static string SCAN_THREATDETECTED => "Threats detected";
        public static string SCAN_THREATSFOUND => "threats found";
        public static string SETLOGGINGLEVEL_DEBUG => "Set logging level to Debug";
        public static string SETLOGGINGLEVEL_INFO => "Set logging level to Info";
        public static string TOOLTIP_TD_UNREGISTERED => "Endpoint Agent is not registered";
        public static string TOOTIP_SOLSARIX => "SolsaRix Endpoint Agent";
        public static string TYPE_DRIVER => "Driver";
        public static string TYPE_MALWARE => "Malware";
        public static string TYPE_PUP => "Potentially unwanted program";
        public static string TYPE_RANSOMWARE => "Ransomware";

        /// <summary>
        /// All five icon properties return the same object after the first call. A caller that
        /// disposes one of them disposes it for all the others too.
        /// </summary>
        public static Icon LightSolsaRix => BlankIcon();
        public static Icon DarkSolsaRix => BlankIcon();
        public static Icon LightTDFailure => BlankIcon();
        public static Icon DarkTDFailure => BlankIcon();
        public static Icon LightTdProgress => BlankIcon();

        /// <summary>
        /// This starts null and holds the loaded icon from the first BlankIcon call on.
        /// </summary>
        private static Icon _blankIcon;

        /// <summary>
        /// The first call reads the embedded Blank.ico and caches the result. Every later call
        /// returns the cached object without touching the assembly again.
        /// </summary>
        private static Icon BlankIcon()
        {
            // Once the icon is loaded, the manifest stream is never opened again.
            if (_blankIcon != null)
            {
                return _blankIcon;
            }

            // The resource name must match the embedded file's full manifest name, namespace
            // included. The stream is disposed as soon as the icon has been built from it.
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("EATray.Properties.Blank.ico"))
            {
                return _blankIcon = new Icon(stream);
            }
        }
    }
}
