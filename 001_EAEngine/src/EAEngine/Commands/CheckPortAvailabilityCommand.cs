/*
 * Reports whether requested TCP and UDP ports are in use on the local machine. Every requested
 * port starts as "free" and is placed in a per-protocol working list. Ports found among active TCP
 * connections, TCP listeners or UDP listeners are removed from those lists, so a port left in a
 * list was not seen in use. Each requested TCP or UDP port missing from its list is then marked
 * "busy". The annotated port list is posted to Nebula as JSON, and any exception returns an error
 * completion with no post.
 */
using System;
using System.Collections.Generic;
using System.Net;
using log4net;
using BribeTro;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace EAEngine.Commands
{
    /// <summary>
    /// Command to check ports availability on the target machine.
    /// </summary>
    public class CheckPortAvailabilityCommand : IEAEngineCommand
    {
        private static readonly ILog _log = LogManager.GetLogger("CheckPortAvailabilityCommand");
        public const string Command = "command.engine.checkportavailability";

        private readonly IEAEngineInternal _engine;
        private readonly CommandContext _commandContext;

        /// <summary>
        /// Construct a CheckPortAvailbilityCommand
        /// </summary>
        internal CheckPortAvailabilityCommand(IEAEngineInternal engine, CommandContext commandContext)
        {
            _engine = engine;
            _commandContext = commandContext;
        }

        /// <inheritdoc />
        public string Description => "Check port availability on the system.";

        /// <summary>
        /// Execute checking ports availability on target machine
        /// </summary>
        public CommandCompletion Execute()
        {
            try
            {
                IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

                List<int> tcpPortsToBeChecked = new List<int>();
                List<int> udpPortsToBeChecked = new List<int>();

                // The request's port objects are updated in place and serialized back as the
                // result, so the reply keeps the request's order and fields.
                var portsAvailabilityRequest = JsonConvert.DeserializeObject<DataContract.PortAvailabilityRequest>(_commandContext.Data);

                foreach (var checkedPort in portsAvailabilityRequest.Ports)
                {
                    // A port whose protocol is neither tcp nor udp joins no list and keeps this
                    // "free" status.
                    checkedPort.Status = "free";

                    if (checkedPort.Protocol.Equals("tcp", StringComparison.OrdinalIgnoreCase))
                    {
                        tcpPortsToBeChecked.Add(checkedPort.PortNumber);
                    }
                    else if(checkedPort.Protocol.Equals("udp", StringComparison.OrdinalIgnoreCase))
                    {
                        udpPortsToBeChecked.Add(checkedPort.PortNumber);
                    }
                }

                if (tcpPortsToBeChecked.Count > 0)
                {
                    // A TCP port counts as used when it is the local end of any active connection,
                    // not only when something listens on it.
                    TcpConnectionInformation[] tcpConnections = properties.GetActiveTcpConnections();
                    foreach (TcpConnectionInformation tcpConnection in tcpConnections)
                    {
                        if (tcpPortsToBeChecked.Contains(tcpConnection.LocalEndPoint.Port))
                        {
                            tcpPortsToBeChecked.Remove(tcpConnection.LocalEndPoint.Port);
                        }

                        // Stops scanning once every requested TCP port has been found in use.
                        if (tcpPortsToBeChecked.Count == 0)
                        {
                            break;
                        }
                    }

                    // Listeners are checked after connections on the same shrinking list, so ports
                    // already matched are not searched for again.
                    IPEndPoint[] tcpListeners = properties.GetActiveTcpListeners();
                    foreach (IPEndPoint tcpListener in tcpListeners)
                    {
                        if (tcpPortsToBeChecked.Contains(tcpListener.Port))
                        {
                            tcpPortsToBeChecked.Remove(tcpListener.Port);
                        }

                        if (tcpPortsToBeChecked.Count == 0)
                        {
                            break;
                        }
                    }
                }

                if (udpPortsToBeChecked.Count > 0)
                {
                    // UDP has no connection list, so only bound listeners are checked.
                    IPEndPoint[] udpListeners = properties.GetActiveUdpListeners();

                    foreach (IPEndPoint udpListener in udpListeners)
                    {
                        if (udpPortsToBeChecked.Contains(udpListener.Port))
                        {
                            udpPortsToBeChecked.Remove(udpListener.Port);
                        }

                        if (udpPortsToBeChecked.Count == 0)
                        {
                            break;
                        }
                    }
                }

                // Example: tcp 80 and 443 are requested and only 80 has a listener, so the list
                // ends as [443]; 80 becomes "busy" and 443 stays "free".
                foreach(var checkedPort in portsAvailabilityRequest.Ports)
                {
                    // A null Protocol throws here or in the first loop, and the catch returns an
                    // error.
                    if (checkedPort.Protocol.Equals("tcp", StringComparison.OrdinalIgnoreCase)
                        && !tcpPortsToBeChecked.Contains(checkedPort.PortNumber))
                    {
                        checkedPort.Status = "busy";
                    }
                    else if (checkedPort.Protocol.Equals("udp", StringComparison.OrdinalIgnoreCase)
                        && !udpPortsToBeChecked.Contains(checkedPort.PortNumber))
                    {
                        checkedPort.Status = "busy";
                    }
                }

                var jsonString = JsonConvert.SerializeObject(portsAvailabilityRequest.Ports);
                // The results are posted before Success is returned; the error path below posts
                // nothing.
                _engine.PostResultsToNebulaAsync(_commandContext, ResultType.PORT_AVAILABILITY_RESULT, jsonString);
                return CommandCompletion.Success();
            }
            catch (Exception ex)
            {
                _log.Error($"An error occurred while checking ports availability.", ex);
                return CommandCompletion.Errors(new[]
                {
                    $"An error occurred while checking ports availability: {ex.Message}."
                });
            }
        }
    }
}
