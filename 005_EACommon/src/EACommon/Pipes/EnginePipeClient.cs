using EAEngine.Pipes;
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EACommon.Pipes
{
    /// <summary>
    /// Client end of the engine's two pipes, for the tray and EACmd: the engine writes on MBEA2_R,
    /// which is connected first, and reads MBEA2_W. Every message is one UTF-8 JSON line; what is
    /// sent goes in an Envelope named after the message's type.
    /// </summary>
    public class EnginePipeClient : IDisposable
    {
        public const string ReadPipeName = "MBEA2_R";
        public const string WritePipeName = "MBEA2_W";
        public const int DefaultConnectTimeout = 30000;

        private static readonly ILog _log = LogManager.GetLogger(typeof(EnginePipeClient));
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        private readonly object _sync = new object();
        private NamedPipeClientStream _readPipe;
        private NamedPipeClientStream _writePipe;
        private StreamWriter _writer;

        public bool IsConnected { get; private set; }

        /// <summary>
        /// One engine message, as the line it came in.
        /// </summary>
        public event Action<string> MessageReceived;

        /// <summary>
        /// Raised once when reading ends: the engine closed the pipe, it broke, or reading was
        /// cancelled.
        /// </summary>
        public event Action Disconnected;

        /// <summary>
        /// False when either pipe is not there within the timeout.
        /// </summary>
        public bool Connect(int timeoutMilliseconds = DefaultConnectTimeout)
        {
            Close();
            var readPipe = new NamedPipeClientStream(".", ReadPipeName, PipeDirection.In);
            var writePipe = new NamedPipeClientStream(".", WritePipeName, PipeDirection.Out);
            try
            {
                readPipe.Connect(timeoutMilliseconds);
                writePipe.Connect(timeoutMilliseconds);
            }
            catch (Exception e)
            {
                _log.Debug("Could not connect to the engine's pipes", e);
                writePipe.Dispose();
                readPipe.Dispose();
                return false;
            }

            lock (_sync)
            {
                _readPipe = readPipe;
                _writePipe = writePipe;
                _writer = new StreamWriter(writePipe, Utf8) { AutoFlush = true };
                IsConnected = true;
            }

            return true;
        }

        public bool Send(object message)
        {
            if (message == null)
            {
                return false;
            }

            var envelope = new Envelope
            {
                TypeName = message.GetType().FullName,
                Message = JsonConvert.SerializeObject(message)
            };

            try
            {
                lock (_sync)
                {
                    if (!IsConnected)
                    {
                        return false;
                    }

                    _writer.WriteLine(JsonConvert.SerializeObject(envelope));
                    return true;
                }
            }
            catch (Exception e)
            {
                _log.Debug("Could not send to the engine", e);
                Close();
                return false;
            }
        }

        /// <summary>
        /// Reads lines until the pipe ends or the token is cancelled, each to MessageReceived, then
        /// closes both pipes and raises Disconnected.
        /// </summary>
        public Task ReadMessages(CancellationToken cancellationToken)
        {
            var pipe = _readPipe;
            return Task.Run(() =>
            {
                try
                {
                    using (cancellationToken.Register(Close))
                    using (var reader = new StreamReader(pipe, Utf8))
                    {
                        string line;
                        while (!cancellationToken.IsCancellationRequested && (line = reader.ReadLine()) != null)
                        {
                            if (line.Length > 0)
                            {
                                MessageReceived?.Invoke(line);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _log.Debug("Engine pipe read ended", e);
                }
                finally
                {
                    Close();
                    Disconnected?.Invoke();
                }
            });
        }

        public void Dispose()
        {
            Close();
        }

        private void Close()
        {
            lock (_sync)
            {
                IsConnected = false;
                try { _writer?.Dispose(); } catch (IOException) { }
                _writer = null;
                _writePipe?.Dispose();
                _writePipe = null;
                _readPipe?.Dispose();
                _readPipe = null;
            }
        }
    }
}
