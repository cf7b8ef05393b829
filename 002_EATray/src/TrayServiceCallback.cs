/*
 * Receives service-to-tray callbacks and hands each one to the running WPF App object. Most
 * callbacks carry a JSON string. Each is turned into a typed object with
 * PayloadContainer<T>.DeserializeThis, a result whose Data is null is ignored, and the object is
 * passed to a matching App handler. NotifyClient is a general entry point: it works out the
 * payload's type, picks a branch by the event id string, checks that the type fits, and then calls
 * one of the specific methods in this class. The handlers that deserialize catch their own
 * exceptions and log them at Debug level, so the caller gets no exception from them.
 */
using log4net;
using BribeTro;
using BribeTro.Payloads;
using System;
using System.ServiceModel;
using System.Windows;

namespace EATray
{
    /// <summary>
    /// Single instance mode means one object serves every callback on the channel, so the handlers
    /// keep no per-call state of their own and write straight into Application.Current.
    /// </summary>
    [ServiceBehavior(Name = "TrayServiceCallback", InstanceContextMode = InstanceContextMode.Single)]

    public class TrayServiceCallback : MarshalByRefObject, ITrayServiceCallback
    {
        /// <summary>
        /// One static logger named "Callback" is shared by every callback method.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("Callback");

        /// <summary>
        /// The JSON is passed on unparsed, and there is no try/catch, so any exception from the App
        /// handler reaches the caller.
        /// </summary>
        public void Toaster(String jsonResult)
        {
            log.Debug("Toaster " + jsonResult);

            (Application.Current as App).ShowRebootToaster(jsonResult);
        }

        /// <summary>
        /// Applies new endpoint interface options. The desktop and Start menu shortcuts are updated
        /// first, and only then are the options stored on the App. If a shortcut call throws, the
        /// catch below skips the assignment and the App keeps its old options.
        /// </summary>
        public void UpdateEndpointInterfaceOptions(String payload)
        {
            try
            {
                log.Debug("UpdateEndpointInterfaceSettings " + payload);

                PayloadContainer<EndpointInterfaceOptions> container = BribeTro.Payloads.PayloadContainer<EndpointInterfaceOptions>.DeserializeThis(payload);

                // A payload that deserializes with no data is ignored, so neither the shortcuts
                // nor the stored options change.
                if (container.Data != null)
                {
                    EndpointInterfaceOptions newOptions = container.Data;

                    log.Debug(String.Format("ShowThreatScanShortcuts = {0}", newOptions.ShowThreatScanShortcuts));

                    // The flag controls both links together: true creates the desktop and Start
                    // menu links, false removes both. This runs on every update, even when the
                    // value has not changed.
                    if (newOptions.ShowThreatScanShortcuts)
                    {
                        ShortcutsMngr.CreateDesktopLink();
                        ShortcutsMngr.CreateStartMenuLink();
                    }
                    else 
                    {
                        ShortcutsMngr.DestroyDesktopLink();
                        ShortcutsMngr.DestroyStartMenuLink();
                    }

                    (Application.Current as App).InterfaceOptions = newOptions;
                }
            }
            catch(Exception ex)
            {
                // Deserialization errors and shortcut errors end up here alike, and they are
                // logged only at Debug level.
                log.Debug(String.Format("UpdateEndpointInterfaceOptions: {0}", ex));
            }
        }

        /// <summary>
        /// The product code is set before the scan status, so SetScanStatus already sees the new
        /// code. This method has no try/catch.
        /// </summary>
        public void StatusUpdate(TrayStatusEnum status, ProductCodeEnum productCode)
        {
            (Application.Current as App).ProductCode = productCode;
            (Application.Current as App).SetScanStatus(status);
        }

        /// <summary>
        /// Like Toaster, this passes the raw JSON on without parsing it or catching errors.
        /// </summary>
        public void ThreatDetected(String jsonResult)
        {
            log.Debug("ThreatDetected " + jsonResult);
            (Application.Current as App).ShowRtpEvent(jsonResult);
        }

        /// <summary>
        /// Uses the same pattern as the other payload handlers: log, deserialize, ignore null Data,
        /// forward, and log any exception at Debug.
        /// </summary>
        public void ScannerStateChange(String payload)
        {
            try
            {
                log.Debug("ScannerStateChange " + payload);

                PayloadContainer<ScannerStateChangePayload> container = BribeTro.Payloads.PayloadContainer<ScannerStateChangePayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    (Application.Current as App).ScannerStateChangeHandler(container.Data);
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("ScannerStateChange: {0}", ex));
            }
        }

        /// <summary>
        /// Uses the same deserialize-and-forward pattern, for scan progress payloads.
        /// </summary>
        public void ScanProgressUpdate(String payload)
        {
            try
            {
                log.Debug("ScanProgress " + payload);

                PayloadContainer<ScanProgressPayload> container = BribeTro.Payloads.PayloadContainer<ScanProgressPayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    (Application.Current as App).ScanProgressHandler(container.Data);
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("ScanProgressUpdate: {0}", ex));
            }
        }

        /// <summary>
        /// Uses the same deserialize-and-forward pattern, for cancelled-command payloads.
        /// </summary>
        public void CancelledCommand(String payload)
        {
            try
            {
                log.Debug("CancelledCommand " + payload);

                PayloadContainer<CancelledCommandPayload> container = BribeTro.Payloads.PayloadContainer<CancelledCommandPayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    (Application.Current as App).CancelledCommandHandler(container.Data);
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("CancelledCommand: {0}", ex));
            }
        }

        public void CommandResults(String payload)
        {
            try
            {
                // Unlike the other handlers, this one logs only its name and not the payload.
                log.Debug("CommandResults");

                PayloadContainer<CommandResultsPayload> container = BribeTro.Payloads.PayloadContainer<CommandResultsPayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    (Application.Current as App).CommandResultsHandler(container.Data);
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("CommandResults: {0}", ex));
            }
        }

        /// <summary>
        /// The payload is forwarded to the App handler for logging level updates, which can change
        /// how much this class's own Debug calls write.
        /// </summary>
        public void LoggingLevelUpdate(String payload)
        {
            try
            {
                log.Debug("LoggingLevel " + payload);

                PayloadContainer<LoggingLevelPayload> container = BribeTro.Payloads.PayloadContainer<LoggingLevelPayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    (Application.Current as App).LoggingLevelUpdateHandler(container.Data);
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("LoggingLevelUpdate: {0}", ex));
            }
        }

        /// <summary>
        /// The payload is not logged on entry. Only a failure is logged, with the exception.
        /// </summary>
        public void ServiceControlStatusChanged(string payload)
        {
            try
            {
                PayloadContainer<ServiceControlStatusPayload> container = BribeTro.Payloads.PayloadContainer<ServiceControlStatusPayload>.DeserializeThis(payload);

                if (container.Data != null)
                {
                    (Application.Current as App).ServiceControlStatusChangedHandler(container.Data);
                }
            }
            catch (Exception ex)
            {
                log.Debug(String.Format("ServiceControlStatusChanged failure: {0}", ex));
            }
        }

        /// <summary>
        /// Carries no payload and has no try/catch.
        /// </summary>
        public void RebootPostponed()
        {
            log.Debug("RebootPostponed");
            (Application.Current as App).RebootPostponed();
        }

        /// <summary>
        /// Sends a generic event to the specific handlers. The payload type is found from the JSON
        /// itself, and then the event id chooses a branch. Each branch that checks the type calls
        /// its handler only on an exact type match and otherwise logs an error. An event id that
        /// matches no branch does nothing beyond the Debug line below.
        /// </summary>
        public void NotifyClient(String eventId, String payload)
        {
            Type payloadType = PayloadContainerBase.DiscoverPayloadType(payload);
            // The null-conditional operator makes a payload whose type cannot be found log an
            // empty type name here.
            log.Debug("eventId:" + eventId + " payload type: " + payloadType?.FullName);

            if (eventId == "event.toaster.show_tray_icon")
            {
                if (payloadType == typeof(ShowTrayIconPayload))
                {
                    PayloadContainer<ShowTrayIconPayload> container = BribeTro.Payloads.PayloadContainer<ShowTrayIconPayload>.DeserializeThis(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // Endpoint Interface settings update
            //
            else if (eventId == "event.options.update_endpoint_interface")
            {
                // The type is checked here, and the payload string is then deserialized again
                // inside UpdateEndpointInterfaceOptions.
                if (payloadType == typeof(EndpointInterfaceOptions))
                {
                    UpdateEndpointInterfaceOptions(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // Tray status getting updated.
            //
            else if (eventId == "event.toaster.scan_status_update")
            {
                if (payloadType == typeof(ScanStatusUpdatePayload))
                {
                    // Unlike the other branches, this one deserializes the payload itself and
                    // reads ScanStatus and ProductCode from Data. This happens outside any
                    // try/catch.
                    PayloadContainer<ScanStatusUpdatePayload> container = BribeTro.Payloads.PayloadContainer<ScanStatusUpdatePayload>.DeserializeThis(payload);
                    StatusUpdate(container.Data.ScanStatus, container.Data.ProductCode);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // Reboot postponed.
            //
            else if (eventId == "event.toaster.reboot_postpone_triggered")
            {
                // This branch does not check the payload type, and the payload is not used.
                RebootPostponed();
            }

            //
            // RTP got triggered.
            //
            else if (eventId == "event.toaster.realtime_protection")
            {
                // The payload must be of type RealtimeEventData, but ThreatDetected still receives
                // the raw string rather than the parsed object.
                if (payloadType == typeof(RealtimeEventData))
                {
                    ThreatDetected(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // ScannerStateChange - State changed.
            //
            else if (eventId == "event.scanner.state_changed")
            {
                // The check makes sure ScannerStateChange is given only payloads whose type fits,
                // before it deserializes the string again.
                if (payloadType == typeof(ScannerStateChangePayload))
                {
                    ScannerStateChange(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // ScanProgressUpdate - a callback to report scan progress to user.
            //
            else if (eventId == "event.scan.progress_update")
            {
                // Scan progress events go to ScanProgressUpdate only when the payload type is
                // ScanProgressPayload.
                if (payloadType == typeof(ScanProgressPayload))
                {
                    ScanProgressUpdate(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // CancelledCommand
            //
            else if (eventId == "event.command.cancelled")
            {
                // Cancelled-command events are dispatched only with a CancelledCommandPayload.
                if (payloadType == typeof(CancelledCommandPayload))
                {
                    CancelledCommand(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // Scan and command results.
            //
            else if (eventId == "event.command.results")
            {
                // Results events are dispatched only with a CommandResultsPayload.
                if (payloadType == typeof(CommandResultsPayload))
                {
                    CommandResults(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // LoggingLevelUpdate - update log4net runtime logging level
            //
            else if (eventId == "event.logging.level_update")
            {
                // Logging level events are dispatched only with a LoggingLevelPayload.
                if (payloadType == typeof(LoggingLevelPayload))
                {
                    LoggingLevelUpdate(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }

            //
            // ServiceControlStatusChanged
            //
            else if (eventId == "event.service_control.status_changed")
            {
                // Service control status events are dispatched only with a
                // ServiceControlStatusPayload, and that handler catches its own errors.
                if (payloadType == typeof(ServiceControlStatusPayload))
                {
                    ServiceControlStatusChanged(payload);
                }
                else
                {
                    log.Error("Unexpected payload type '" + payloadType.FullName + "'");
                }
            }
        }
    }
}
