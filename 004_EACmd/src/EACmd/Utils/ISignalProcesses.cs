/*
 * Disposable signal contract: set the signal, reset it, and query whether it is set.
 */
using log4net;
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace EACmd.Utils
{
    public interface ISignalProcesses : IDisposable
    {
        void Signal();
        void Reset();
        bool IsSignalled { get; }
    }
}
