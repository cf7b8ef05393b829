/*
 * Bridges the engine and Tray clients over a duplex WCF service. Engine-side calls store the
 * latest values in a TrayState, then publish them through the event aggregator or call the Toaster
 * callback directly on each subscriber. Tray clients register with SubscribeToEvents, which
 * records their callback channel under the WCF session id and subscribes them to named aggregator
 * events that route back through NotifySingleSubscriber. It then replays the stored state to them
 * on a background task. Every use of Subscribers in this class happens under SubscriberLock, and a
 * subscriber whose channel is no longer open is dropped when a callback to it is tried.
 */
namespace EAEngine.Communication
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;

    using BribeTro;
    using BribeTro.PubSubEvents;

    using global::EAEngine.Conditions;
    using global::EAEngine.Pipes;

    using log4net;

    using BribeTro.Payloads;
    using global::EAEngine.Policies;

    using Newtonsoft.Json;

    /// <summary>
    /// The Tray Service allows EA Controller to sync status and command to the Tray.
    /// </summary>
    [ServiceBehaviorAttribute(Name = "TrayService", InstanceContextMode = InstanceContextMode.Single)]
    public class TrayService : MarshalByRefObject, ITrayService, ITrayIPC, IUpdateStates
    {
        /// <summary>
        /// The log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("TrayService");

        private IEAEngine engine;
        /// <summary>
        /// Carries both plain publishes and per-session subscriptions; the handlers registered
        /// through SubscribeTo feed NotifySingleSubscriber.
        /// </summary>
        private EventAggregatorHelper aggregator;

        /// <summary>
        /// Latest values from the engine; the Update methods write it and UpdateForNewSubscriber
        /// reads it to bring a newly subscribed Tray up to date.
        /// </summary>
        private TrayState trayState;

        /// <summary>
        /// Gets or sets Subscribers.
        /// </summary>
        internal Dictionary<string, ITrayServiceCallback> Subscribers { get; set; } = new Dictionary<string, ITrayServiceCallback>();

        /// <summary>
        /// Gets or sets the SubscriberLock for state synchronization.
        /// </summary>
        internal object SubscriberLock { get; set; } = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TrayService" /> class.
        /// </summary>
        /// <param name="engine">The <see cref="IEAEngine" />.</param>
        public TrayService(IEAEngine engine)
        {
            this.engine = engine;
            this.aggregator = new EventAggregatorHelper(engine);
            this.trayState = new TrayState(engine);
        }

        /// <summary>
        /// Raised when a command is received from Tray.
        /// </summary>
        public event CommandResponseDelegate CommandResponseEvent;

        #region ITrayIPC implementation

        /// <summary>
        /// Fire the <see cref="RebootPostponeCommand"/> event to Tray.
        /// </summary>
        /// <param name="command">The reboot postpone command</param>
        public void FireRebootPostponeRequest(RebootPostponeCommand command)
        {
            // The request is stored before sending so that a Tray subscribing later still receives
            // it from UpdateForNewSubscriber.
            this.UpdateRebootPostponeRequest(command);
            this.InternalFireRebootPostponeRequestToAll();
        }

        protected void InternalFireRebootPostponeRequestToAll()
        {
            // The JSON is built once from the stored request, and the same string goes to every
            // subscriber's Toaster callback.
            var jsonRequest = JsonConvert.SerializeObject(this.trayState.RebootPostponeRequest);
            log.Debug($"Fire Reboot toaster to All ==> {jsonRequest}");
            // Unlike status updates, this bypasses the aggregator and calls Toaster on each
            // subscriber's callback channel; channels found closed are removed along the way.
            this.ExecuteCallbackAllSubscribers<ITrayServiceCallback>("InternalFireRebootPostponeRequestToAll", cb => cb.Toaster(jsonRequest));
        }

        protected void InternalFireRebootPostponeRequestToSingle(string uid)
        {
            var jsonRequest = JsonConvert.SerializeObject(this.trayState.RebootPostponeRequest);
            log.Debug($"Fire Reboot toaster to single subscriber({uid}) ==> {jsonRequest}");
            // testKey is false, so a session id missing from Subscribers makes the indexer in the
            // helper throw KeyNotFoundException, which is only logged.
            this.ExecuteCallbackSingleSubscriber<ITrayServiceCallback>(
                "InternalFireRebootPostponeRequestToSingle", uid, false,
                cb => cb.Toaster(jsonRequest));
        }

        /// <summary>
        /// Fire the Status event to Tray.
        /// </summary>
        /// <param name="status">The <see cref="TrayStatusEnum"/></param>
        /// <param name="productCode">The <see cref="ProductCodeEnum"/></param>
        public void FireStatusUpdate(TrayStatusEnum status, ProductCodeEnum productCode)
        {
            log.Debug($"Fire FireStatusUpdate ==> {status} {productCode}");
            // State is updated first so the published payload and later replays carry the same new
            // values.
            this.UpdateScanStatus(status, productCode);
            this.InternalFireStatusUpdate();
        }

        protected void InternalFireStatusUpdate()
        {
            var payloadContainer =
                new PayloadContainer<ScanStatusUpdatePayload>
                {
                    Data =
                        new ScanStatusUpdatePayload { ScanStatus = this.trayState.ScanStatus, ProductCode = this.trayState.ProductCode }
                };
            // Uses the two-argument Publish with no session id, whereas the replay in
            // UpdateForNewSubscriber passes the new subscriber's session id.
            this.aggregator.Publish("event.toaster.scan_status_update", payloadContainer);
        }

        /// <summary>
        /// Fire the Reboot Postponed event.
        /// </summary>
        /// <param name="command">The <see cref="RebootPostponeCommand"/></param>
        public void FireRebootPostponed(RebootPostponeCommand command)
        {
            // Stores the command too, so a Tray that subscribes afterwards is sent the Toaster
            // request again by UpdateForNewSubscriber.
            UpdateRebootPostponeRequest(command);
            this.InternalFireRebootPostponed();
        }

        protected void InternalFireRebootPostponed()
        {
            // The payload is an empty string; only the event name carries the postponement.
            this.aggregator.Publish(
                "event.toaster.reboot_postpone_triggered", new PayloadContainer<string> { Data = string.Empty });
        }
        #endregion

        #region ITrayService implementation
        
        /// <summary>
        /// Issue a command to EA Controller.
        /// </summary>
        /// <param name="jsonRequest">The command</param>
        public void IssueCommand(string jsonRequest)
        {
            // A case-insensitive PING returns at once, without logging or raising
            // CommandResponseEvent.
            if (string.Compare(jsonRequest, "PING", true) == 0)
            {
                return;
            }
            
            log.Debug($"ClientCommandReceived ==> {jsonRequest}");
            // With no handlers attached, the command is logged and then dropped.
            if (this.CommandResponseEvent != null)
            {
                log.Debug($"Start Broadcasting ==> {jsonRequest}");
                try
                {
                    // Handlers run synchronously inside this call. Any exception is logged with
                    // the full request and replaced by a FaultException with a generic message,
                    // which is what the Tray client receives.
                    this.CommandResponseEvent(jsonRequest);
                }
                catch (Exception err)
                {
                    log.Info($"Error handling command {jsonRequest}", err);
                    throw new FaultException("Error handling Command");
                }

            }
        }

        /// <summary>
        /// Subscribes to the Tray Service, adding a callback method to the <see cref="Subscribers"/>.
        /// </summary>
        /// <returns>True for success; false otherwise.</returns>
        public bool SubscribeToEvents(string licenseKey, int pid, string eventSubscriptions)
        {
            try
            {
                // The key must already be known to LicenseManager, which LicensePipe fills when it
                // issues keys; an unknown key returns false before anything is registered.
                var license = LicenseManager.Instance.FindLicense(licenseKey);
                if (license == null) return false;

                // Records the caller-supplied process id on the license object.
                license.Pid = pid;
                
                // OperationContext.Current belongs to the calling thread, so ctx is captured here
                // for use inside the background task below.
                var ctx = OperationContext.Current;
                log.Debug($"Subscribe. {ctx.SessionId}");
                var callback = ctx.GetCallbackChannel<ITrayServiceCallback>();

                lock (this.SubscriberLock)
                {
                    // A repeat subscription from the same session replaces the stored callback
                    // instead of adding a second entry.
                    if (!this.Subscribers.ContainsKey(ctx.SessionId))
                    {
                        this.Subscribers.Add(ctx.SessionId, callback);
                        log.Debug("New user connected. " + ctx.SessionId);
                    }
                    else
                    {
                        this.Subscribers[ctx.SessionId] = callback;
                    }

                    // eventSubscriptions is JSON for a SubscriptionPayload container listing event
                    // names. If it fails to deserialize, the callback stays registered and true is
                    // still returned, but no aggregator subscriptions are made.
                    var subsContainer = PayloadContainer<SubscriptionPayload>.DeserializeThis(eventSubscriptions);
                    if (subsContainer != null)
                    {
                        // Each event name s is subscribed under this session id, and the handler
                        // passes s with the id and payload it receives to NotifySingleSubscriber.
                        subsContainer.Data.Subscriptions.ForEach(
                            s => this.aggregator.SubscribeTo(
                                s, 
                                ctx.SessionId, 
                                (i, p) => this.NotifySingleSubscriber(s, i, p)));
                    }
                    else
                    {
                        log.Warn($"SubscribeToEvents - eventSubscriptions failed to deserialize from JSON");
                    }
                }

                // The state replay runs on a separate task so the call returns true without
                // waiting for it; replay errors are logged and never reach the caller.
                TaskSupport.Run(() =>
                {
                    try
                    {
                        this.UpdateForNewSubscriber(licenseKey, ctx.SessionId);
                    }
                    catch (Exception err)
                    {
                        log.Info("UpdateForNewSubscriber error", err);
                    }
                });

                return true;
            }
            catch (Exception err)
            {
                // Any exception above, such as a null OperationContext, is logged and returns
                // false; a callback already added to Subscribers stays there.
                log.Info("SubscribeToEvents error", err);
                return false;
            }
        }

        /// <summary>
        /// Unsubscribes from the Tray Service, removing callback from the <see cref="Subscribers"/>
        /// </summary>
        /// <returns>True for success; false otherwise.</returns>
        public bool UnsubscribeFromEvents(string licenseKey, int pid, string eventSubscriptions)
        {
            try
            {
                var ctx = OperationContext.Current;
                log.Debug($"Unsubscribe. {ctx.SessionId}");
                lock (this.SubscriberLock)
                {
                    // The lookup uses the WCF session id, not the license key, so only the session
                    // that subscribed can unsubscribe.
                    if (!this.Subscribers.ContainsKey(ctx.SessionId))
                    {
                        return false;
                    }

                    var subsContainer = PayloadContainer<SubscriptionPayload>.DeserializeThis(eventSubscriptions);
                    if (subsContainer != null)
                    {
                        // If the JSON does not deserialize, the Subscribers entry is still
                        // removed, but this session's aggregator subscriptions are left in place.
                        subsContainer.Data.Subscriptions.ForEach(s => this.aggregator.UnsubscribeFrom(s, ctx.SessionId));
                    }
                    else
                    {
                        log.Warn($"UnsubscribeFromEvents - eventSubscriptions failed to deserialize from JSON");
                    }

                    this.Subscribers.Remove(ctx.SessionId);
                }

                log.Debug("User disconnected. " + ctx.SessionId);
                return true;
            }
            catch
            {
                // Any exception returns false without logging.
                return false;
            }
        }

        /// <summary>
        /// testKey is true because aggregator subscriptions can outlive the Subscribers entry, for
        /// example after a forced removal. A missing session is then skipped instead of throwing
        /// inside the helper.
        /// </summary>
        protected void NotifySingleSubscriber(string eventId, string subscriberId, string payload)
        {
            this.ExecuteCallbackSingleSubscriber<ITrayServiceCallback>(
                "NotifySingleSubscriber", subscriberId, true, 
                cb => cb.NotifyClient(eventId, payload));
        }

#endregion

        /// <summary>
        /// Only stores the values; FireStatusUpdate is the path that also publishes them.
        /// </summary>
        public void UpdateScanStatus(TrayStatusEnum statusCode, ProductCodeEnum productCode)
        {
            this.trayState.ProductCode = productCode;
            this.trayState.ScanStatus = statusCode;
        }

        public void UpdateEndpointInterfaceOptions(EndpointUIOptions options)
        {
            this.trayState.EndpointInterfaceOptions = options;
        }

        public void UpdateScannerState(PluginState newState)
        {
            this.trayState.ScannerState = newState;
        }

        /// <summary>
        /// Saves <see cref="ScanProgressPayload"/> in tray state, but only if this is user initiated scan.
        /// </summary>
        public void UpdateScanProgress(ScanProgressPayload scanProgress)
        {
            // Progress from a scan the user did not start is ignored, so the last user-initiated
            // progress stays in place for replay.
            if (scanProgress.IsUserInitiated())
            {
                this.trayState.ScanProgress = scanProgress;
            }
        }

        /// <summary>
        /// Saves <see cref="RebootPostponeCommand"/> in tray state.
        /// </summary>
        private void UpdateRebootPostponeRequest(RebootPostponeCommand rebootPostponeRequest)
        {
            this.trayState.RebootPostponeRequest = rebootPostponeRequest;
        }

        public void UpdateServiceControlStatus(ServiceControlStatusEnum status)
        {
            this.trayState.ServiceControlStatus = status;
        }

        /// <summary>
        /// Replays stored state to one new session, each event in its own try block so one failed
        /// publish does not stop the rest. The order is scan status, endpoint UI options, scanner
        /// state, scan progress, reboot postpone request, logging level and service-control status.
        /// </summary>
        private void UpdateForNewSubscriber(string licenseKey, string newSessionId)
        {
            log.Debug($"UpdateForNewSubscriber - key: {licenseKey}");
            
            try
            {
                var data = new ScanStatusUpdatePayload
                {
                    ProductCode = this.trayState.ProductCode,
                    ScanStatus = this.trayState.ScanStatus
                };
                // CreateContainer(licenseKey) wraps the payload with the subscriber's license key,
                // and the three-argument Publish is given newSessionId.
                this.aggregator.Publish("event.toaster.scan_status_update", newSessionId, data.CreateContainer(licenseKey));
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish ScanStatusUpdate failed.", err);
            }

            try
            {
                this.aggregator.Publish("event.options.update_endpoint_interface", newSessionId, this.trayState.EndpointInterfaceOptions.CreateContainer(licenseKey));
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish UpdateEndpointInterfaceOptions failed.", err);
            }

            try
            {
                var data = new ScannerStateChangePayload { NewState = this.trayState.ScannerState };
                this.aggregator.Publish("event.scanner.state_changed", newSessionId, data.CreateContainer(licenseKey));
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish ScannerStateChange failed.", err);
            }

            try
            {
                // ScanProgress stays null until a user-initiated scan reports progress, so
                // otherwise nothing is sent here.
                if (this.trayState.ScanProgress != null)
                {
                    var container = this.trayState.ScanProgress.CreateContainer(licenseKey);
                    // Marks the payload as a replay for the new subscriber before it is published.
                    container.Data.UpdateForNewSubscriber = true;
                    this.aggregator.Publish("event.scan.progress_update", newSessionId, container);
                }
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish ScanProgressUpdate failed.", err);
            }
            
            try
            {
                if (this.trayState.RebootPostponeRequest != null)
                {
                    // Unlike the other replays, this goes straight to the session's Toaster
                    // callback, not through the aggregator.
                    this.InternalFireRebootPostponeRequestToSingle(newSessionId);
                }
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish Reboot toaster request failed.", err);
            }

            try
            {
                // LoggingLevel is read live from the engine's logging configuration, not from a
                // stored field.
                var data = new LoggingLevelPayload { Level = this.trayState.LoggingLevel };
                this.aggregator.Publish("event.logging.level_update", newSessionId, data.CreateContainer(licenseKey));
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish LoggingLevelUpdate failed.", err);
            }

            try
            {
                var data = new ServiceControlStatusPayload { ServiceControlStatus = this.trayState.ServiceControlStatus };
                this.aggregator.Publish("event.service_control.status_changed", newSessionId, data.CreateContainer(licenseKey));
            }
            catch (Exception err)
            {
                log.Info("UpdateForNewSubscriber - Error! Publish LoggingLevelUpdate failed.", err);
            }
        }

        /// <summary>
        /// Calls execute on one subscriber's callback. The subscriber is removed when the stored
        /// callback is null, its channel is not Opened, or a communication, aborted or disposed
        /// exception is thrown. Any other exception, including a missing key when testKey is false,
        /// is only logged. The callback is cast to T with as, so a callback that does not implement
        /// T passes null to execute.
        /// </summary>
        internal void ExecuteCallbackSingleSubscriber<T>(string logTag, string subscriberId, bool testKey, Action<T> execute)
            where T : class
        {
            lock (this.SubscriberLock)
            {
                if (!testKey || this.Subscribers.ContainsKey(subscriberId))
                {
                    bool forciblyRemove = false;
                    try
                    {
                        var callback = this.Subscribers[subscriberId];
                        if (callback != null)
                        {
                            var channel = callback as ICommunicationObject;
                            // A callback that is not an ICommunicationObject yields a null channel
                            // and is treated as disconnected.
                            if (channel != null && channel.State == CommunicationState.Opened)
                            {
                                // execute runs while SubscriberLock is held, so subscribe,
                                // unsubscribe and notify calls wait until it returns.
                                execute(callback as T);
                            }
                            else
                            {
                                log.Info($"{logTag} - State ==> {channel?.State}");
                                forciblyRemove = true;
                            }
                        }
                        else
                        {
                            forciblyRemove = true;
                        }
                    }
                    catch (CommunicationObjectAbortedException coae)
                    {
                        forciblyRemove = true;
                        log.Debug($"{logTag} - Tray disconnected", coae);
                    }
                    catch (CommunicationException ce)
                    {
                        forciblyRemove = true;
                        log.Debug($"{logTag} - Tray disconnected", ce);
                    }
                    catch (ObjectDisposedException ode)
                    {
                        forciblyRemove = true;
                        log.Debug($"{logTag} - Tray disconnected", ode);
                    }
                    catch (Exception err)
                    {
                        log.Info($"{logTag} - error", err);
                    }
                    
                    // If can't talk to the client, forcibly remove the subscriber
                    if (forciblyRemove)
                    {
                        log.Debug($"{logTag} - Forcibly Remove subscriber. " + subscriberId);
                        this.Subscribers.Remove(subscriberId);
                    }
                }
            }
        }

        internal void ExecuteCallbackAllSubscribers<T>(string logTag, Action<T> execute) where T : class
        {
            lock (this.SubscriberLock)
            {
                // Keys are copied first because the inner call may remove entries, and removing
                // from a Dictionary while enumerating its Keys throws InvalidOperationException.
                // The nested lock is re-entered by the same thread, which Monitor allows.
                List<string> keysCopy = new List<string>(this.Subscribers.Keys);
                foreach (var key in keysCopy)
                {
                    this.ExecuteCallbackSingleSubscriber<T>(logTag, key, false, execute);
                }
            }
        }
    }
}
