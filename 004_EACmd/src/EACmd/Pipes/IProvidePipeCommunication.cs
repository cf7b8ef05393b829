/*
 * Contract for the pipe link to the service: connect, send, listen for messages until a token
 * cancels, and be told of a disconnect. Commands connect only when not already connected, then
 * listen, then send.
 */
using System;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.IO.Pipes;
using log4net;
using System.Security.Principal;
using System.Security.Authentication.ExtendedProtection;
using EACommon.Security;
using System.Threading;
using Newtonsoft.Json.Converters;

namespace EACmd.Pipes
{
    public interface IProvidePipeCommunication : IDisposable
    {
        bool Send(object message);

        bool Connect();

        bool IsConnected { get; set; }

        Task WaitForMessages(Action<string> onMessageReceived, CancellationToken cancellationToken);

        event System.Action Disconnected;
    }
}
