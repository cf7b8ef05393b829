using System;

namespace EACommon.Utils
{
    /// <summary>
    /// This is an interface for representing a synchronization primitive in the manner of System.Threading.Mutex.
    /// It adds an additional method to simplify testing and an inherited method from IDisposable.
    /// </summary>
    public interface IMutex : IDisposable
    {
        /// <summary>
        /// Only the owning thread may release, as with System.Threading.Mutex.
        /// </summary>
        void ReleaseMutex();

        bool WaitOne();

        /// <summary>
        /// False when the timeout passes without ownership.
        /// </summary>
        bool WaitOne(TimeSpan timeout);
    }
}
