using System;
using System.Threading;

namespace EACommon.Utils
{
    /// <summary>
    /// <para>Reference: https://msdn.microsoft.com/en-us/library/system.threading.mutex(v=vs.110).aspx</para>
    /// <para>Copied below from reference:</para>
    /// <para>
    /// Mutex is more restrictive than Monitor or SpinLock in that mutexes can only be released by the thread that acquired them. Monitor is usually more lightweight than Mutex.
    /// Mutex is a class that guarantees that only one thread can have ownership when acquiring the mutex, meaning only one thread is able to obtain the lock, and perform critical functionality securely.
    /// Mutex is similar to a lock or Monitor class cause it allows only one thread to enter the critical section of code, so any shared resource won't be used by other threads.
    /// The mutex class can also enforce thread synchronization at the method level if the MethodImplOptions.Synchronized attribute is specified.
    /// <para>
    /// Mutexes are managed objects that are platform neutral mechanisms used for mutual exclusion across
    /// processes. Mutexes can have system scope or application scope as determined by the constructor.
    /// Mutexes can be named or unnamed.
    /// </para>
    /// <para>
    /// In this context, mutual exclusion (mutex) means that only a single thread can access a critical
    /// resource, or a mutex could be used to ensure that only one instance of an application can be
    /// run at a time. Name behavior for mutexes is platform-specific. For instance, Windows 98 and
    /// Windows Me do not support a named mutex. On a UNIX system, the name provided to a named system
    /// Mutex object will map to a file name; if you do not provide the full file system path information,
    /// it will be relative to the current working directory.
    /// </para>
    /// <para>
    /// For more information on how to use Mutex refer to https://msdn.microsoft.com/en-us/library/system.threading.mutex(v=vs.110).aspx#Remarks
    /// </para>
    /// </summary>
    public class MutexWrapper : IMutex, IDisposable
    {
        /// <summary>
        /// The wrapped mutex; it is disposed along with this wrapper, even when it was passed in by
        /// the caller.
        /// </summary>
        public System.Threading.Mutex Instance { get; }

        public MutexWrapper()
        {
            Instance = new Mutex();
        }

        public MutexWrapper(System.Threading.Mutex mutex)
        {
            Instance = mutex;
        }

        /// <summary>
        /// A named mutex is shared by every process using the same name. initiallyOwned only takes
        /// effect if this call creates the mutex, and this constructor does not say whether it did.
        /// </summary>
        public MutexWrapper(bool initiallyOwned, string mutexName)
        {
            Instance = new System.Threading.Mutex(initiallyOwned, mutexName);
        }

        public void ReleaseMutex()
        {
            // Must be called on the thread that acquired the mutex, or it throws
            // ApplicationException.
            Instance.ReleaseMutex();
        }

        public bool WaitOne()
        {
            // Can throw AbandonedMutexException if another owner exited without releasing the
            // mutex.
            return Instance.WaitOne();
        }

        public bool WaitOne(TimeSpan timeout)
        {
            // Returns false on timeout, in which case the mutex is not owned and must not be
            // released.
            return Instance.WaitOne(timeout);
        }

        public void Dispose()
        {
            Instance?.Dispose();
        }
    }
}
