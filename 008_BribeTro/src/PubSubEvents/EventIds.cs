namespace BribeTro.PubSubEvents
{
    /// <summary>
    /// Event identifiers shared by publishers and subscribers; changing a value breaks matching
    /// with any component that still uses the old string.
    /// </summary>
    public class EventIds
    {
        /// <summary>
        /// To control the display of the system tray icon
        /// </summary>
        public const string ShowTrayIcon = "event.toaster.show_tray_icon";
        /// <summary>
        /// To change the endpoint interface options
        /// </summary>
        public const string UpdateEndpointInterfaceOptions = "event.options.update_endpoint_interface";
        /// <summary>
        /// To send updates about status to toaster
        /// </summary>
        public const string ScanStatusUpdate = "event.toaster.scan_status_update";
        /// <summary>
        /// When the user has postponed a reboot
        /// </summary>
        public const string RebootPostponedTriggered = "event.toaster.reboot_postpone_triggered";
        /// <summary>
        /// Reatime protection event
        /// </summary>
        public const string RtpEvent = "event.toaster.realtime_protection";
        /// <summary>
        /// Scanner state has changed (installed, configured, needs attention, in network loop, idle, scanning)
        /// </summary>
        public const string ScannerStateChanged = "event.scanner.state_changed";
        /// <summary>
        /// Scanner state has changed (prepare, components, memory, registry, network, files, results, cleanup)
        /// </summary>
        public const string ScanProgressUpdate = "event.scan.progress_update";
        /// <summary>
        /// Notifier that a command was cancelled.
        /// </summary>
        public const string CommandCancelled = "event.command.cancelled";
        /// <summary>
        /// To send command results to toaster
        /// </summary>
        public const string CommandResults = "event.command.results";
        /// <summary>
        /// For the logging level update
        /// - guiconfigtool
        /// - logconfigagent
        /// </summary>
        public const string LoggingLevelUpdate = "event.logging.level_update";

        /// <summary>
        /// When service is starting or stopping
        /// </summary>
        public const string ServiceControlStatusChanged = "event.service_control.status_changed";
    }
}
