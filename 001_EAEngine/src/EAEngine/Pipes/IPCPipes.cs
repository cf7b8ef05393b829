/*
 * Runs a named-pipe server that accepts local clients over two pipes: the server writes to one and
 * reads from the other. Start loops, waiting for a client on the writer pipe and giving it an id.
 * Where the client's process ID can be read, the id is that ID, checked through OnValidateClient;
 * otherwise it is a running counter. Start then opens a fresh reader-pipe instance and starts a
 * background listener for it under the same id. The listener passes each received line to
 * OnMessageReceived. When the session ends, it disposes both of the client's streams, drops them
 * from the two dictionaries and raises OnClientDisconnected. Send and SendToAll write
 * newline-terminated UTF-8 text to the writer streams stored by id.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EAEngine.Pipes
{
    public class IPCPipes : MarshalByRefObject, IIPCPipes, IDisposable
    {
        /// <summary>
        /// The names are from the server's side: it reads on READER_NAME and writes on WRITER_NAME.
        /// A reader instance only exists after a writer connection, so a client connects to the
        /// writer pipe first and then to the reader pipe.
        /// </summary>
        private const string READER_NAME = "MBEA2_W";
        private const string WRITER_NAME = "MBEA2_R";

        static readonly ILog log = LogManager.GetLogger("IPCPipes");

        /// <summary>
        /// Fills ClientProcessId for a connected server end and returns false on failure;
        /// getNamedPipeClientProcID turns that failure into 0.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out ulong ClientProcessId);

        /// <summary>
        /// Checked by the accept loop and the listener loops, and its wait handle ends pending
        /// connection waits once cancelled.
        /// </summary>
        readonly CancellationToken cancelToken;
        bool isDisposed = false;



        Func<ulong, bool> onClientConnected = null;
        Action<String, ulong> onMessageReceived = null;

        /// <summary>
        /// The writer instance the current pass waits on. Once accepted, it is stored in
        /// clientWriteStreams as that client's outbound stream, and the next pass makes a new one.
        /// </summary>
        NamedPipeServerStream rootWriterStream;
        // The accept loop, each client's listener task and the senders use them at once.
        ConcurrentDictionary<ulong, NamedPipeServerStream> clientWriteStreams;
        ConcurrentDictionary<ulong, NamedPipeServerStream> clientReadStreams;
        /// <summary>
        /// True only on Windows NT 6.0 or later. It decides between process-ID ids with validation
        /// and unvalidated counter ids.
        /// </summary>
        private bool canGetPipePid;
        private readonly bool isWindows;
        /// <summary>
        /// Pre-incremented before use, so the first counter id is 1, the second 2, and so on.
        /// </summary>
        private ulong legacyPipeCounter;

        public IPCPipes(CancellationToken cancelToken)
        {
            this.cancelToken = cancelToken;
            clientWriteStreams = new ConcurrentDictionary<ulong, NamedPipeServerStream>();
            clientReadStreams = new ConcurrentDictionary<ulong, NamedPipeServerStream>();
            Version winSvr2008 = new Version(6, 0, 0, 0);
            // Off Windows the version is the kernel's, and pipes have no client PID call, no ACL
            // and no message mode.
            this.isWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            this.canGetPipePid = isWindows && Environment.OSVersion.Version.CompareTo(winSvr2008) >= 0;
        }

        /// <summary>
        /// Called with the connecting client's process ID; returning false makes Start close that
        /// writer connection. It is never called when process IDs can't be read.
        /// </summary>
        public Func<ulong, bool> OnValidateClient { get => onClientConnected; set => onClientConnected = value; }
        public Action<String, ulong> OnMessageReceived { get => onMessageReceived; set => onMessageReceived = value; }
        /// <summary>
        /// Raised by a client's listener as its last step, with the same id that was used for Send.
        /// </summary>
        public Action<ulong> OnClientDisconnected { get; set; }

        /// <summary>
        /// Returns only after the token is cancelled, so awaiting it occupies the caller for the
        /// server's whole lifetime. Each pass handles exactly one writer-pipe connection.
        /// </summary>
        public async Task Start()
        {
            log.Info($"Listening on the pipes {WRITER_NAME} and {READER_NAME}");
            while (!cancelToken.IsCancellationRequested)
            {
                rootWriterStream = CreateServerStream(isReader: false);
                NamedPipeServerStream clientWriterStream = null;
                try
                {
                    var s = await WaitForConnection(rootWriterStream, cancelToken);
                    // False means cancellation; continue returns to the while condition, which
                    // then ends the loop.
                    if (!s)
                    {
                        continue;
                    }
                    ulong processId = 0;
                    if (rootWriterStream.IsConnected)
                    {
                        if (this.canGetPipePid)
                        {
                             // A failed query yields 0, and that 0 is passed to the validator like
                             // any other ID.
                             processId = getNamedPipeClientProcID(rootWriterStream);
                            log.Debug($"Client connected PID:{processId}");

                            // Without a validator the accepted client gets no id entry and no
                            // listener, and the loop moves on to a new instance.
                            if (onClientConnected == null)
                            {
                                log.Warn("Could not validate client connection (OnClientConnected is null)");
                                continue;
                            }

                            if (!onClientConnected(processId))
                            {
                                rootWriterStream.Dispose();
                                continue;
                            }
                        }
                        else
                        {
                            processId = ++this.legacyPipeCounter;
                            log.Debug($"Client connected assigned id = {processId}");
                        }
                    }
                    else
                    {
                        rootWriterStream.Dispose();
                        continue;
                    }

                    String commandLine = null;

                    // commandLine is never assigned here, so the body runs exactly once per
                    // accepted connection.
                    do
                    {
                        var clientReaderStream = CreateServerStream(isReader: true);

                        // A second connection under the same id replaces the earlier entry in the
                        // map.
                        if (clientReadStreams.ContainsKey(processId))
                        {
                            clientReadStreams.TryRemove(processId, out _);
                        }

                        clientReadStreams.TryAdd(processId, clientReaderStream);

                        // Not awaited. The listener runs independently and owns the cleanup of
                        // both streams for this id when the session ends.
                        StartClientServerPipeListening(clientReaderStream, processId);

                        clientWriterStream = rootWriterStream;

                        if (clientWriteStreams.ContainsKey(processId))
                        {
                            clientWriteStreams.TryRemove(processId, out _);
                        }

                        clientWriteStreams.TryAdd(processId, clientWriterStream);

                    } while (!cancelToken.IsCancellationRequested && !String.IsNullOrEmpty(commandLine));

                }
                catch (Exception e)
                {
                    log.Info("Client pipe error", e);
                    rootWriterStream.Dispose();
                    rootWriterStream = CreateServerStream(isReader: false);
                    if (clientWriterStream != null)
                    {
                        clientWriterStream.Dispose();
                    }
                }

                // Cleared so that an exception on the next pass doesn't dispose a stream that now
                // belongs to clientWriteStreams.
                clientWriterStream = null;
            }
        }

        public void Stop()
        {
        }

        /// <summary>
        /// Sends to the clients one after another. An exception for one client is logged and the
        /// rest still receive the message.
        /// </summary>
        public async Task SendToAll(String json)
        {
            foreach (var stream in clientWriteStreams.Values)
            {
                try
                {
                    await Send(stream, json);
                }
                catch (Exception e)
                {
                    log.Info("Error sending to client pipe", e);
                }
            }
        }

        /// <summary>
        /// An unknown id returns quietly. Unlike SendToAll, a write failure here propagates to the
        /// caller.
        /// </summary>
        public async Task Send(ulong id, String json)
        {
            if (!clientWriteStreams.ContainsKey(id))
            {
                return;
            }

            await Send(clientWriteStreams[id], json);
        }

        #region IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// isDisposed makes repeat calls no-ops. The disposing flag is not consulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed) return;

            rootWriterStream.Dispose();

            foreach (var stream in clientWriteStreams.Values)
            {
                stream.Dispose();
            }

            foreach (var stream in clientReadStreams.Values)
            {
                stream.Dispose();
            }

            isDisposed = true;
        }

        /// <summary>
        /// Returns 0 when the native call fails, so callers can't tell a failure from a real 0.
        /// </summary>
        protected ulong getNamedPipeClientProcID(NamedPipeServerStream pipeServer)
        {
            var handle = pipeServer.SafePipeHandle.DangerousGetHandle();

            ulong procID;

            if (GetNamedPipeClientProcessId(handle, out procID))
            {
                return procID;
            }

            return 0;
        }

        #endregion

        private async Task Send(NamedPipeServerStream stream, String message)
        {
            // UTF-8 without a byte-order mark, throwing on invalid text such as an unpaired
            // surrogate. leaveOpen keeps the pipe usable after the writer is disposed, so the same
            // stream can carry the next message.
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), 32768, leaveOpen: true))
            {
                // The newline ends the message, matching the line-based reading used on the
                // inbound pipe.
                await writer.WriteLineAsync(message);
                await writer.FlushAsync();
            }
        }

        /// <summary>
        /// Because StartNew is given an async lambda, the returned task completes at the lambda's
        /// first await, not when the session ends.
        /// </summary>
        private Task StartClientServerPipeListening(NamedPipeServerStream serverStream, ulong clientPid)
        {
            return Task.Factory.StartNew(async () =>
            {
                try
                {
                    // Gives the client 30000 ms to connect to the reader instance. A timeout or
                    // cancellation yields false, which skips straight to the cleanup, and that
                    // cleanup also drops the client's writer stream.
                    var s = await WaitForConnection(serverStream, cancelToken, 30000);

                    if (s && this.canGetPipePid)
                    {
                        // Ties the reader connection to the process validated on the writer pipe.
                        // A different process on this instance ends the session as if it had never
                        // connected.
                        var readerPid = getNamedPipeClientProcID(serverStream);
                        if (readerPid != clientPid)
                        {
                            log.Warn($"Reader pipe client PID:{readerPid} does not match validated client PID:{clientPid}");
                            s = false;
                        }
                    }

                    if (s)
                    {
                        String commandLine = null;
                        // One reader for the connection: what it has buffered past a line is the next line.
                        using var reader = new StreamReader(serverStream, Encoding.UTF8, true, 1024, true);

                        // Ends on null or an empty line. ReadLineAsync returns null when the
                        // client closes the pipe, and WaitForMessages returns null on a read
                        // error, so an empty line from the client also ends its session.
                        do
                        {
                            commandLine = await WaitForMessages(reader, serverStream);

                            if (!String.IsNullOrEmpty(commandLine))
                            {
                                // Runs on this listener's task, so one client's messages arrive in
                                // order while different clients' messages may be handled
                                // concurrently.
                                onMessageReceived?.Invoke(commandLine, clientPid);
                            }

                        } while (!cancelToken.IsCancellationRequested && !String.IsNullOrEmpty(commandLine));
                    }
                }
                catch (Exception e)
                {
                    log.Info("Client pipe error", e);
                }
                finally
                {
                    // Runs on every exit path, including a timeout or a rejected reader PID, so
                    // both streams are released and the disconnect is always reported.
                    serverStream.Dispose();
                    clientReadStreams.TryRemove(clientPid, out _);

                    if (clientWriteStreams.ContainsKey(clientPid))
                    {
                        clientWriteStreams[clientPid].Dispose();
                        clientWriteStreams.TryRemove(clientPid, out _);
                    }

                    OnClientDisconnected?.Invoke(clientPid);
                    log.Debug($"Client disconnected {clientPid}");
                }
            }, cancelToken);

        }

        /// <summary>
        /// Starts a pending wait and, on a pool thread, blocks on the connection handle and the
        /// token's handle together. Index 0 means connected; the cancel handle or the timeout gives
        /// false. A waitTimeout of -1 waits without limit. If both handles are signalled, WaitAny
        /// reports the lowest index, so a connection wins.
        /// </summary>
        private Task<bool> WaitForConnection(NamedPipeServerStream serverStream, CancellationToken cancelToken, int waitTimeout = -1)
        {
            IAsyncResult ar = serverStream.BeginWaitForConnection(null, null);

            var handles = new List<WaitHandle>() { ar.AsyncWaitHandle, cancelToken.WaitHandle };

            return Task.Factory.StartNew(() =>
            {
                var opResult = WaitHandle.WaitAny(handles.ToArray(), waitTimeout);

                if (opResult == 0)
                {
                    serverStream.EndWaitForConnection(ar);
                    return true;
                }

                return false;
                });
        }


        /// <summary>
        /// Returns one line without its newline, or null at end of stream or on any read error,
        /// which is logged at Debug.
        /// </summary>
        private async Task<String> WaitForMessages(StreamReader reader, NamedPipeServerStream stream)
        {
            try
            {
                String json = await reader.ReadLineAsync();
                return json;
            }
            catch (Exception e)
            {
                log.Debug($"Could not read messages from pipe {stream}", e);
                return null;
            }
        }

        /// <summary>
        /// The same name is used for every instance. MaxAllowedServerInstances lets a new instance
        /// be created each pass while earlier clients stay connected.
        /// </summary>
        private NamedPipeServerStream CreateServerStream(bool isReader)
        {
            string pipeName = isReader ? READER_NAME : WRITER_NAME;
            if (!isWindows)
            {
                // Off Windows the stream is in byte mode and carries no access rules.
                return new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
            }
            // Access rules: the world SID gets read/write, and built-in Users get data, attribute,
            // extended-attribute and permission access. Creator-owner and LocalSystem get full
            // control.
            var sec = new PipeSecurity();
            var allUserSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            var buildinUsers = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var owner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
            var localSys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            sec.AddAccessRule(new PipeAccessRule(allUserSid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(buildinUsers,
                    PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions,
                    AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            sec.AddAccessRule(new PipeAccessRule(localSys, PipeAccessRights.FullControl, AccessControlType.Allow));

            // Message mode with 4096-byte in and out buffers, and the rules above applied at
            // creation.
            var p = new NamedPipeServerStream(
                                    pipeName,
                                    PipeDirection.InOut,
                                    NamedPipeServerStream.MaxAllowedServerInstances, // Max number of clients the server can allow to connect
                                    PipeTransmissionMode.Message,
                                    PipeOptions.Asynchronous,
                                    4096,
                                    4096,
                                    sec);

            return p;
        }
    }

}
