/*
 * Connects the pipe server to the engine: the constructor registers three handlers on IIPCPipes,
 * so clients are validated by process, messages are routed by envelope type and disconnects are
 * cleared from subscriptions. Each incoming line is parsed as an Envelope. A CommandContext
 * message records the sender under its command name and is forwarded to the engine. A
 * SubscriptionPayload registers every listed name and republishes current state for the names
 * UpdateClient knows. Changes to the engine's subscription list go through one shared lock.
 */
using EACommon.Security;
using EAEngine.Policies;
using log4net;
using BribeTro;
using BribeTro.Payloads;
using BribeTro.PubSubEvents;
using Newtonsoft.Json;
using System;
using System.Linq;


namespace EAEngine.Pipes
{
    public class PipeProcessor
    {
        private readonly IIPCPipes _pipes;
        private readonly IEAEngineInternal _engine;
        private readonly IFileVerifier _fileVerifier;
        static readonly ILog _log = LogManager.GetLogger("PipeProcessor");
        /// <summary>
        /// Guards _engine.PipeSubscriptions for adds and client removal. UpdateClient takes it
        /// again while AddPipeSubscription holds it, which works because C# locks are re-entrant on
        /// the same thread.
        /// </summary>
        private readonly object _clientLock = new object();
        private readonly EventAggregatorHelper _aggregator;

        /// <summary>
        /// The pipes must not accept clients before this runs: with no validator set, Start turns
        /// connections away without an id.
        /// </summary>
        internal PipeProcessor(IIPCPipes pipes, IEAEngineInternal engine, IFileVerifier fileVerifier)
        {
            this._pipes = pipes;
            this._fileVerifier = fileVerifier;
            this._engine = engine;
            this._aggregator = new EventAggregatorHelper(engine);

            this._pipes.OnValidateClient = OnValidateClient;
            this._pipes.OnMessageReceived = OnMessageReceived;
            this._pipes.OnClientDisconnected = OnClientDisconnected;
        }

        private bool OnValidateClient(ulong pid)
        {
            // Only reached when process IDs can be read, so the value is a real process ID, or 0
            // if the query failed.
            return this._fileVerifier.SOLSALIXVerifyProcess((uint)pid);
        }

        private void OnMessageReceived(string message, ulong pid)
        {
            var parser = new EnvelopeParser();
            var envelope = parser.GetEnvelope(message);

            // Lines that aren't a JSON object, or that fail to parse, are dropped before any
            // logging.
            if (envelope == null) return;

            _log.Debug($"Message Received from {pid}:{message}");

            // Matched by substring, so a type name such as "CommandContextWithResults" also takes
            // this branch. This branch is checked before SubscriptionPayload.
            if (envelope.TypeName.Contains(nameof(CommandContext)))
            {
                var commandContext = JsonConvert.DeserializeObject<CommandContext>(envelope.Message);
                if (commandContext != null)
                {
                    // Records the sending pid under the command's own name in the engine's pipe
                    // subscriptions.
                    AddPipeSubscription(commandContext.Command, pid);
                }
                this._engine.FireBoomerangCommand(commandContext);
            }
            else if (envelope.TypeName.Contains(nameof(SubscriptionPayload)))
            {
                var subscriptionPayload = JsonConvert.DeserializeObject<SubscriptionPayload>(envelope.Message);
                if (subscriptionPayload != null)
                {
                    foreach (var command in subscriptionPayload.Subscriptions)
                    {
                        // Passing the type name makes AddPipeSubscription call UpdateClient for
                        // each listed name.
                        AddPipeSubscription(command, pid, "SubscriptionPayload");
                    }

                    // Sent once per SubscriptionPayload, whatever names it lists: the current
                    // anti-tamper password hash is published as a command result.
                    var resultsPayload = new CommandResultsPayload()
                    {
                        Command = new CommandContext { Command = "event.command.anti_tamper_password_updated" },
                        Result = this._engine.TrayState.AntiTamperPasswordHash
                    };
                    _aggregator.Publish("event.command.results", new PayloadContainer<CommandResultsPayload>
                    {
                        Data = resultsPayload
                    });
                }
            }
        }

        /// <summary>
        /// Removes the pid from every subscription. It runs after IPCPipes has already disposed
        /// that client's streams.
        /// </summary>
        private void OnClientDisconnected(ulong pid)
        {
            lock (_clientLock)
            {
                foreach (PipeSubscription ps in _engine.PipeSubscriptions)
                {
                    ps.RemoveClient(pid);
                }
            }
        }

        /// <summary>
        /// Looks up the subscription by exact name. It creates one holding only this pid, or adds
        /// the pid if it is missing.
        /// </summary>
        private void AddPipeSubscription(string name, ulong pid, string typeName = null)
        {
            lock (_clientLock)
            {
                // Example: a first client subscribing to a name creates the subscription, so this
                // stays false. A second client joining sets it true. The first client subscribing
                // again leaves it false because it is already a member.
                bool isNewSubscriber = false;
                var newSub = _engine.PipeSubscriptions.FirstOrDefault(x => x.Name == name);
                if (newSub == null)
                {
                    newSub = new PipeSubscription(name, _pipes, _engine);
                    newSub.AddClient(pid);
                    _engine.PipeSubscriptions.Add(newSub);
                }
                else if (!newSub.Clients.Contains(pid))
                {
                    // multiple clients can subscribe to same notification.
                    newSub.AddClient(pid);
                    isNewSubscriber = true;
                }

                if (typeName == nameof(SubscriptionPayload))
                {
                    UpdateClient(name, isNewSubscriber);
                }
            }

        }

        /// <summary>
        /// Publishes the engine's current value for one of eight event names; any other name
        /// publishes nothing. Each case catches its own failure, and the outer catch logs anything
        /// that escapes the switch.
        /// </summary>
        void UpdateClient(string name, bool isNewSubscriber)
        {
            try
            {
                lock (_clientLock)
                {
                    switch (name)
                    {
                        case "event.toaster.scan_status_update":
                            try
                            {
                                var scanStatusUpdatePayload = new PayloadContainer<ScanStatusUpdatePayload>
                                {
                                    Data = new ScanStatusUpdatePayload
                                    {
                                        ProductCode = this._engine.TrayState.ProductCode,
                                        ScanStatus = this._engine.TrayState.ScanStatus
                                    }
                                };
                                _aggregator.Publish("event.toaster.scan_status_update", scanStatusUpdatePayload);
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: ScanStatusUpdate failed.", ex);
                            }
                            break;
                        case "event.options.update_endpoint_interface":
                            try
                            {
                                var endpointPolicy = new PayloadContainer<EndpointUIOptions>
                                {
                                    Data = this._engine.TrayState.EndpointInterfaceOptions
                                };
                                _aggregator.Publish("event.options.update_endpoint_interface", endpointPolicy);
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: UpdateEndpointInterfaceOptions failed.", ex);
                            }
                            break;
                        case "event.scanner.state_changed":
                            try
                            {
                                var scannerState = new PayloadContainer<ScannerStateChangePayload>
                                {
                                    Data = new ScannerStateChangePayload
                                    {
                                        NewState = this._engine.TrayState.ScannerState
                                    }
                                };
                                _aggregator.Publish("event.scanner.state_changed", scannerState);
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: ScannerStateChange failed.", ex);
                            }
                            break;
                        case "event.scan.progress_update":
                            try
                            {
                                // Skipped when no scan progress has been recorded.
                                if (this._engine.TrayState.ScanProgress != null)
                                {
                                    var container = new PayloadContainer<ScanProgressPayload>
                                    {
                                        Data = this._engine.TrayState.ScanProgress
                                    };
                                    // Carries isNewSubscriber, which is true only when this client
                                    // joined a subscription that already existed.
                                    container.Data.UpdateForNewSubscriber = isNewSubscriber;
                                    _aggregator.Publish("event.scan.progress_update", container);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: ScanProgressUpdate failed.", ex);
                            }
                            break;
                        case "event.logging.level_update":
                            try
                            {
                                var payloadContainer = new PayloadContainer<LoggingLevelPayload>
                                {
                                    Data = new LoggingLevelPayload
                                    {
                                        Level = this._engine.TrayState.LoggingLevel
                                    }
                                };
                                _aggregator.Publish("event.logging.level_update", payloadContainer);
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: LoggingLevelUpdate failed.", ex);
                            }
                            break;
                        case "event.service_control.status_changed":
                            try
                            {
                                var payloadContainer = new PayloadContainer<ServiceControlStatusPayload>
                                {
                                    Data = new ServiceControlStatusPayload
                                    {
                                        ServiceControlStatus = this._engine.TrayState.ServiceControlStatus
                                    }
                                };
                                _aggregator.Publish("event.service_control.status_changed", payloadContainer);
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: ServiceControlStatusChanged failed.", ex);
                            }
                            break;
                        case "event.toaster.reboot_postpone_triggered":
                            try
                            {
                                // Skipped when no reboot-postpone request is pending.
                                if (this._engine.TrayState.RebootPostponeRequest != null)
                                {
                                    var payloadContainer = new PayloadContainer<RebootPostponeCommand>
                                    {
                                        Data = this._engine.TrayState.RebootPostponeRequest
                                    };
                                    _aggregator.Publish("event.toaster.reboot_postpone_triggered", payloadContainer);
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: Reboot toaster request failed.", ex);
                            }
                            break;
                        case "event.registration.status_update":
                            try
                            {
                                var payloadContainer = new PayloadContainer<DataContract.RegistrationDetails>
                                {
                                    Data = new DataContract.RegistrationDetails
                                    {
                                        Status = this._engine.RegistrationStatus,
                                        NotifyUser = this._engine.RegistrationStatus == DataContract.RegistrationStatus.Failed
                                    }
                                };
                                _aggregator.Publish("event.registration.status_update", payloadContainer);
                            }
                            catch (Exception ex)
                            {
                                _log.Info("UpdateClient - Error: Registration status update failed.", ex);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Info("UpdateClient error", ex);
            }
        }
    }
}
