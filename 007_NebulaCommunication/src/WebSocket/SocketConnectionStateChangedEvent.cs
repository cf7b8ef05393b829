using System;

namespace NebulaCommunication.WebSocket
{
    /// <summary>
    /// Raised when the push channel connects or disconnects.
    /// </summary>
    public class SocketConnectionStateChangedEvent : EventArgs
    {
        public SocketConnectionStateChangedEvent(bool isConnected) => IsConnected = isConnected;

        public bool IsConnected { get; }
    }
}
