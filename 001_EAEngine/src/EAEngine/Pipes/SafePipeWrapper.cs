/*
 * Creates and owns one server-side instance of a named pipe and coordinates handing its connection
 * to another owner. The constructor builds the stream, with an access list on Windows and plain
 * byte mode elsewhere; WaitForConnection then blocks until a client connects or the token is
 * cancelled. The new owner calls TakeOwnership, which releases WaitForTransferToComplete, and that
 * method records whether the handoff happened within the timeout. The instance lock guards the
 * stream and the event against disposal racing with readers.
 */
using log4net;
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace EAEngine.Pipes
{
    public class SafePipeWrapper : IDisposable
    {
        private ManualResetEventSlim slim;
        private ILog log;
        private bool ownershipTransfered = false;
        private NamedPipeServerStream pipeStream;

        public SafePipeWrapper(ILog log)
        {
            lock (this)
            {
                log.Debug("Create new License Pipe");
                this.log = log;
                slim = new ManualResetEventSlim(false);
                // Returns before the closing "successfully created" log line, so only the Windows
                // path writes it.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // Off Windows pipes have no ACL and no message mode.
                    pipeStream = new NamedPipeServerStream("BRAVETO", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096);
                    return;
                }

                PipeSecurity pipeSecurity = new PipeSecurity();
                SecurityIdentifier network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                SecurityIdentifier owner = new SecurityIdentifier(WellKnownSidType.CreatorOwnerSid, null);
                SecurityIdentifier system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

                // The network SID covers remote logons, so this entry denies every right within
                // FullControl to clients reaching the pipe over the network.
                pipeSecurity.AddAccessRule(new PipeAccessRule(network, PipeAccessRights.FullControl, AccessControlType.Deny));
                // Built-in users may read and write but get no full control, so they cannot change
                // the pipe's permissions, nor create instances of their own under its name.
                pipeSecurity.AddAccessRule(new PipeAccessRule(users,
                    PipeAccessRights.ReadData |
                    PipeAccessRights.WriteData |
                    PipeAccessRights.ReadAttributes |
                    PipeAccessRights.WriteAttributes |
                    PipeAccessRights.ReadExtendedAttributes |
                    PipeAccessRights.WriteExtendedAttributes |
                    PipeAccessRights.ReadPermissions,
                    AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
                pipeSecurity.AddAccessRule(new PipeAccessRule(system, PipeAccessRights.FullControl, AccessControlType.Allow));

                // MaxAllowedServerInstances lets every wrapper open a further instance under the
                // same name, so several clients can be served side by side.
                pipeStream = new NamedPipeServerStream("BRAVETO", PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, 
                    PipeTransmissionMode.Message, PipeOptions.Asynchronous, 4096, 4096, pipeSecurity);

                log.Debug("License pipe successfully created");
            }
        }

        public NamedPipeServerStream PipeStream 
        { 
            get
            {
                lock(this)
                {
                    return pipeStream;
                }
            }
        }

        public bool WaitForConnection(CancellationToken cancelToken)
        {
            log.Debug("BeginWaitForConnection");
            var asyncResult = pipeStream.BeginWaitForConnection(null, null);
            var handles = new System.Collections.Generic.List<WaitHandle>() { asyncResult.AsyncWaitHandle, cancelToken.WaitHandle };
            // WaitAny returns the lowest signalled index, so if the connection and the
            // cancellation signal together, index 0 wins and the connection is accepted.
            var result = WaitHandle.WaitAny(handles.ToArray());

            if (result == 0)
            {
                log.Debug("Client connected");
                pipeStream.EndWaitForConnection(asyncResult);
                return true;
            }

            // Reached when the token's handle signals first; EndWaitForConnection is not called on
            // this path.
            return false;
        }

        public bool WaitForTransferToComplete(TimeSpan timeout)
        {
            // After cleanup the event is gone, so the last recorded outcome is returned without
            // waiting.
            if (slim == null)
                return ownershipTransfered;

            // The event is manual-reset, so a TakeOwnership call made before this wait still makes
            // it return true at once; a timeout yields false.
            var result = slim.Wait(timeout);
            lock (this)
            {
                ownershipTransfered = result;
                if (ownershipTransfered)
                    log.Debug("Taken ownership of connected pipe.");
                else
                    log.Warn("FAILED to take ownership of connected pipe.");
            }

            return ownershipTransfered;
        }

        public void TakeOwnership()
        {
            // Does nothing once cleanup has nulled the event.
            if (slim != null)
            {
                log.Debug("Taking ownership of connected pipe.");
                slim.Set();
            }
        }

        #region IDisposable Support

        /// <summary>
        /// Nulling both fields makes later TakeOwnership calls no-ops and makes PipeStream return
        /// null.
        /// </summary>
        protected void CleanUpManagedResources()
        {
            lock (this)
            {
                if (slim != null)
                {
                    slim.Dispose();
                    slim = null;
                }

                if (pipeStream != null)
                {
                    log.Debug("Closing License Pipe");
                    pipeStream.Close();
                    pipeStream.Dispose();
                    pipeStream = null;
                }
                else
                {
                    log.Warn("Pipe is null");
                }
            }
        }


        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes cleanup run at most once, so a second Dispose neither closes the
            // stream again nor logs the null-pipe warning.
            if (!disposedValue)
            {
                // With disposing false nothing is released here.
                if (disposing)
                    CleanUpManagedResources();

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
