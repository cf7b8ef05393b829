/*
 * Hands out authentication keys over a named pipe. Start runs a listener thread that waits for one
 * client at a time and passes each connection to ProcessRequest on a task. On Windows NT 6.0 or
 * later, ProcessRequest checks the client process by PID. It then reads a Unicode message and
 * answers NeedAKey with a new GUID key. The key is registered with
 * ServerAuthenticationMessageInspector and LicenseManager, so the WCF Authentication header check
 * and SubscribeToEvents both accept it.
 */
namespace EAEngine.Pipes
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Text;
    using System.Threading;

    using EACommon.Security;

    using global::EAEngine.Communication;
    using global::EAEngine.Conditions;

    using log4net;

    using BribeTro;

    /// <summary>
    /// Class for the license key named pipe server.
    /// </summary>
    public class LicensePipe : ILicensePipe
    {
        private static readonly ILog log = LogManager.GetLogger("LicensePipe");

        private readonly CancellationToken cancelToken;

        private Thread runningThread;

        #region PInvokes
        /// <summary>
        /// Win32 call returning the process id of the client connected to a named pipe handle;
        /// SetLastError keeps the error code for Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GetNamedPipeClientProcessId(IntPtr Pipe, out long ClientProcessId);
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="LicensePipe"/> class.
        /// </summary>
        /// <param name="cancelToken">The Cancel Token.</param>
        internal LicensePipe(CancellationToken cancelToken)
        {
            this.cancelToken = cancelToken;
        }

        #region ILicensePipe implementation
        /// <summary>
        /// Start the license key pipe
        /// </summary>
        public void Start()
        {
            this.runningThread = new Thread(() =>
            {
                log.Info("Listen for client connections");
                while (!this.cancelToken.IsCancellationRequested)
                {
                    try
                    {
                        // Decides who disposes the wrapper. It is left to ProcessRequest only when
                        // WaitForTransferToComplete returns true within 3 seconds; if there is no
                        // connection, no transfer or an exception, the finally below disposes it.
                        bool freeWrapper = true;
                        SafePipeWrapper safePipe = new SafePipeWrapper(log);
                        try
                        {
                            if (safePipe.WaitForConnection(this.cancelToken))
                            {
                                // Each client is handled on its own task, so the loop goes back to
                                // waiting for the next connection.
                                TaskSupport.Run(() => this.ProcessRequest(safePipe));
                                if (safePipe.WaitForTransferToComplete(TimeSpan.FromSeconds(3)))
                                {
                                    freeWrapper = false;
                                }
                            }
                        }
                        finally
                        {
                            if (freeWrapper)
                            {
                                safePipe.Dispose();
                            }
                        }
                    }
                    catch (TimeoutException err)
                    {
                        // A timeout waits 6000 ms before retrying and other errors wait 60000 ms.
                        // Both waits end early if the token is cancelled and are skipped once
                        // cancellation is requested.
                        if (!this.cancelToken.IsCancellationRequested)
                        {
                            log.Warn($"license Pipe error {err}");
                            this.cancelToken.WaitHandle.WaitOne(6000);
                        }
                    }
                    catch (Exception exp)
                    {
                        if (!this.cancelToken.IsCancellationRequested)
                        {
                            log.Info("Error with license pipe, Waiting 10 minutes to try again", exp);
                            this.cancelToken.WaitHandle.WaitOne(60000);
                        }
                    }
                }

                if (!this.cancelToken.IsCancellationRequested)
                {
                    log.Info("Attempt to re-establish License Pipe thread");
                    this.Start();
                }
            });
            this.runningThread.Start();
        }

        /// <summary>
        /// Stop the license key pipe
        /// </summary>
        public void Stop()
        {
            // Aborts the listener thread; nothing happens if Start was never called or the thread
            // has ended, and abort errors are only logged.
            if (this.runningThread != null && this.runningThread.IsAlive)
            {
                try
                {
                    this.runningThread.Abort();
                }
                catch (Exception exp)
                {
                    log.Info("Error aborting license pipe thread", exp);
                }
            }
        }
        #endregion

        #region private methods
        private void ProcessRequest(SafePipeWrapper safePipe)
        {
            log.Debug($"Entering ProcessRequest and signal event");
            try
            {
                // Runs first; from here on this method owns the wrapper and disposes it in its
                // finally block.
                safePipe.TakeOwnership();

                // Get Client PID
                Version winVer6 = new Version(6, 0, 0, 0);
                // The PID check runs only on Windows NT 6.0 or later, where
                // GetNamedPipeClientProcessId exists; on other platforms the request goes on
                // without it.
                if (System.Environment.OSVersion.Platform == PlatformID.Win32NT && System.Environment.OSVersion.Version.CompareTo(winVer6) >= 0)                        // WindowsVista, Server2008, or above
                {
                    long pid = getNamedPipeClientProcID(safePipe.PipeStream);
                    // The PID is narrowed to uint for FileVerifier; a failed check returns before
                    // reading, and the finally disposes the pipe.
                    if (!this.AuthenticateCaller((UInt64)pid))
                    {
                        log.Debug($"ProcessRequest - Warning : Client with PID = {pid} was NOT authenticated");
                        return;
                    }
                }

                log.Debug("Client is authenticated");

                string message;

                using (var ms = new MemoryStream())
                {
                    var buffer = new byte[4096];

                    // In message mode the loop keeps reading 4096-byte chunks until
                    // IsMessageComplete, so longer messages are put back together in full; a
                    // byte-mode pipe (off Windows) takes one read.
                    do
                    {
                        ms.Write(buffer, 0, safePipe.PipeStream.Read(buffer, 0, buffer.Length));
                    }
                    while (safePipe.PipeStream.ReadMode == PipeTransmissionMode.Message && !safePipe.PipeStream.IsMessageComplete);

                    // Decoded as UTF-16, the same encoding the StreamWriter uses for the reply.
                    message = System.Text.Encoding.Unicode.GetString(ms.ToArray());

                    log.Debug($"Pipe message received: {message}");
                }

                // Only the exact, case-sensitive text NeedAKey gets a reply; any other message is
                // logged and the pipe closes unanswered.
                if (string.Compare(message, "NeedAKey") == 0)
                {
                    using (StreamWriter outStream = new StreamWriter(safePipe.PipeStream, System.Text.Encoding.Unicode))
                    {
                        string licenseKey = Guid.NewGuid().ToString();
                        // The inspector learns the key before it is written, and LicenseManager
                        // learns it after the flush.
                        ServerAuthenticationMessageInspector.AddLicenseKey(licenseKey);

                        log.Debug($"OK to lend to client a new license key: {message}");
                        outStream.Write(licenseKey);
                        outStream.Flush();

                        LicenseManager.Instance.AddLicenseKey(licenseKey);

                        // Blocks until the client has read the key, so disposing the writer, which
                        // also closes the pipe stream, does not discard it.
                        safePipe.PipeStream.WaitForPipeDrain();
                    }
                }
            }
            catch (Exception exp)
            {
                log.Info("ProcessRequest error", exp);
            }
            finally // cleaning system resource handle
            {
                safePipe.Dispose();
            }
        }

        bool AuthenticateCaller(UInt64 pid)
        {
            FileVerifier SOLSALIXVerifObj = new FileVerifier();

            bool status = SOLSALIXVerifObj.SOLSALIXVerifyProcess((uint)pid);
            return status;
        }

        /// <summary>
        /// Returns 0 when the Win32 call fails, so AuthenticateCaller is then asked to verify
        /// process 0.
        /// </summary>
        protected long getNamedPipeClientProcID(NamedPipeServerStream pipeServer)
        {
            long clientProcessId;

            // this is the internal handle in the pipe
            IntPtr rawHandle = pipeServer.SafePipeHandle.DangerousGetHandle();

            // get the pID based on the handle
            if (GetNamedPipeClientProcessId(rawHandle, out clientProcessId))
            {
                return clientProcessId;
            }

            return 0;
        }
        #endregion
    }
}
