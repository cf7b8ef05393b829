using System;
using System.Threading;
using System.Threading.Tasks;
using EACommon.Pipes;

namespace EACmd.Pipes
{
    /// <summary>
    /// EACmd's link to the service over the shared engine pipe client. One read loop runs from
    /// Connect until the pipe ends; its lines go to the callback of the latest WaitForMessages,
    /// so the commands EACmd runs one after another (password checks, then the command) share
    /// the connection.
    /// </summary>
    public sealed class PipeService : IProvidePipeCommunication
    {
        private const int ConnectTimeoutMilliseconds = 5000;

        private readonly EnginePipeClient _client = new EnginePipeClient();
        private readonly CancellationTokenSource _readCancel = new CancellationTokenSource();
        private Action<string> _onMessageReceived;

        public PipeService()
        {
            _client.MessageReceived += message => _onMessageReceived?.Invoke(message);
            _client.Disconnected += () => Disconnected?.Invoke();
        }

        public event Action Disconnected;

        /// <summary>
        /// Setting false closes the connection.
        /// </summary>
        public bool IsConnected
        {
            get => _client.IsConnected;
            set
            {
                if (!value)
                    _client.Dispose();
            }
        }

        public bool Connect()
        {
            if (!_client.Connect(ConnectTimeoutMilliseconds))
                return false;

            _client.ReadMessages(_readCancel.Token);
            return true;
        }

        public bool Send(object message)
        {
            return _client.Send(message);
        }

        /// <summary>
        /// Hands the lines read from now on to the callback; the task ends when the token is
        /// cancelled.
        /// </summary>
        public Task WaitForMessages(Action<string> onMessageReceived, CancellationToken cancellationToken)
        {
            _onMessageReceived = onMessageReceived;
            var waiting = new TaskCompletionSource<bool>();
            cancellationToken.Register(() => waiting.TrySetResult(true));
            return waiting.Task;
        }

        public void Dispose()
        {
            _readCancel.Cancel();
            _client.Dispose();
        }
    }
}
