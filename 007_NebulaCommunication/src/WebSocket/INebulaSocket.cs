/*
 * Internal contract for a socket connection: connection state, reconnect, timeout and
 * connection-limit settings, handlers registered by key, and JSON emit. It extends
 * INotifyPropertyChanged. Compared with IWebSocket, it has no EnableWebSocket, no Connect without
 * headers and no ConnectionStateChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using log4net;
using Newtonsoft.Json;
using Quobject.SocketIoClientDotNet.Client;

namespace NebulaCommunication.WebSocket
{
    interface INebulaSocket : INotifyPropertyChanged
    {
        bool IsConnected { get; }
        bool AutoReconnect { get; set; }
        int AutoReconnectDelayInSeconds { get; set; }
        int WebSocketTimeoutInSeconds { get; set; }
        int SocketConnectionsLimit { get; set; }

        void Connect(Uri endpoint, IEnumerable<KeyValuePair<string, string>> headers);
        void Disconnect();
        void Off();
        void On(string key, Action<object> action);
        void On(string key, Action action);
        void Off(string key);
        void Emit(string key, string json);

        bool IsReady();

    }

}
