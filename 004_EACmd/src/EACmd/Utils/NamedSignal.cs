/*
 * Wraps a named Windows event so that separate processes can signal one another. The constructor
 * opens the event if it already exists and otherwise creates it. Signal and Reset set and clear
 * the event, and IsSignalled polls it. If creation fails, the handle stays null, so Signal and
 * Reset do nothing and IsSignalled reports false.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using log4net;

namespace EACmd.Utils
{
    public class NamedSignal : ISignalProcesses, IDisposable
    {
        private static readonly ILog _log = LogManager.GetLogger("NamedSignal");
        private EventWaitHandle _eventWaitHandle;
        private readonly string _name;
        private bool _isDisposed;

        public NamedSignal(string name)
        {
            _name = name;

            bool isNamedSignalAlreadyCreated = false;
            // Opening asks only for Synchronize and Modify, the rights needed to wait, set and
            // reset; on success the existing handle is kept and nothing is created.
            isNamedSignalAlreadyCreated = EventWaitHandle.TryOpenExisting(_name, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, out _eventWaitHandle);

            // Create a new event handle only if it has not been created
            if (!isNamedSignalAlreadyCreated)
            {
                try
                {
                    bool bCreateNew;
                    // The World SID stands for Everyone, so processes under any account get
                    // Synchronize and Modify on the new event.
                    SecurityIdentifier everyoneSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    EventWaitHandleAccessRule accessRule = new EventWaitHandleAccessRule(
                        everyoneSID,
                        EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify,
                        AccessControlType.Allow);

                    // Create security object, and add the access rule to it
                    EventWaitHandleSecurity securitySettings = new EventWaitHandleSecurity();
                    securitySettings.AddAccessRule(accessRule);
                    // The event starts non-signaled and is manual-reset, so once set it stays set
                    // for every waiter until Reset; if another process created the name meanwhile,
                    // this opens that event instead.
                    _eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, _name, out bCreateNew, securitySettings);
                }
                catch (Exception e)
                {
                    _log.Error("Unable to create named signal", e);
                }
            }
        }

        public void Signal()
        {
            _eventWaitHandle?.Set();
        }

        public void Reset()
        {
            _eventWaitHandle?.Reset();
        }

        /// <summary>
        /// WaitOne(0) tests the state without blocking, and because the event is manual-reset the
        /// check does not clear it.
        /// </summary>
        public bool IsSignalled => _eventWaitHandle?.WaitOne(0) ?? false;

        /// <summary>
        /// The handle is released only when disposing is true, and the _isDisposed flag makes
        /// repeated calls harmless.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    _eventWaitHandle?.Dispose();

                    _eventWaitHandle = null;
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
