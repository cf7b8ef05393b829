/*
 * Public socket contract with key-based handlers, optional connect headers, JSON emit, reconnect
 * and timeout settings, and connection state events.
 */
using System;
using System.Collections.Generic;

namespace NebulaCommunication.WebSocket
{
    public interface IWebSocket
    {
        /// <summary>
        /// Handlers come in two forms: with no argument, or receiving the event payload as an
        /// object.
        /// </summary>
        void On(string key, Action action);

        void On(string key, Action<object> action);

        void Off(string key);

        /// <summary>
        /// The overload without a key takes no key, unlike Off(string key), which removes a single
        /// one.
        /// </summary>
        void Off();

        void Connect(Uri endpoint);

        void Connect(Uri endpoint, IEnumerable<KeyValuePair<string, string>> headers);

        void Disconnect();

        void Emit(string key, string json);

        bool IsReady();

        bool IsConnected { get; }

        bool AutoReconnect { get; set; }

        int AutoReconnectDelayInSeconds { get; set; }

        bool EnableWebSocket { get; set; }

        int WebSocketTimeoutInSeconds { get; set; }

        int SocketConnectionsLimit { get; set; }

        /// <summary>
        /// Raised with a SocketConnectionStateChangedEvent when the connection state changes.
        /// </summary>
        event EventHandler<SocketConnectionStateChangedEvent> ConnectionStateChanged;
    }
}
